/*
 * Runs a background loop that, on first start and then every 30 seconds, reconciles permissions
 * for each account owning an enabled sync root. Each pass waits for the runtime availability
 * service, lists enabled roots from the repository, then calls the reconciliation service once per
 * distinct account. A failed listing skips that pass, a failed account is logged without stopping
 * the others, and cancellation ends the loop.
 */
using PellaFen.Application.Persistence;
using PellaFen.Application.SystemServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PellaFen.Sync;

/// <summary>
/// Reconciles provider ACLs for all accounts that currently own at least one
/// enabled sync root. One account failure does not stop the remaining jobs.
/// </summary>
public sealed class PermissionReconciliationWorker : BackgroundService
{
    /// <summary>
    /// Precompiled log delegates; the two event ids separate a per-account failure from a failed
    /// listing.
    /// </summary>
    private static readonly Action<ILogger, Guid, Exception?> LogFailure =
        LoggerMessage.Define<Guid>(
            LogLevel.Warning,
            new EventId(7402, nameof(LogFailure)),
            "Permission reconciliation failed for account {AccountId}.");

    private static readonly Action<ILogger, Exception?> LogListFailure =
        LoggerMessage.Define(
            LogLevel.Warning,
            new EventId(7403, nameof(LogListFailure)),
            "Permission reconciliation could not list the enabled sync roots.");

    private readonly IRuntimeAvailabilityService _runtimeAvailability;
    private readonly ISyncRootRepository _syncRootRepository;
    private readonly IPermissionReconciliationService _reconciliationService;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<PermissionReconciliationWorker> _logger;

    public PermissionReconciliationWorker(
        ISyncRootRepository syncRootRepository,
        IPermissionReconciliationService reconciliationService,
        TimeProvider timeProvider,
        ILogger<PermissionReconciliationWorker> logger,
        IRuntimeAvailabilityService? runtimeAvailability = null)
    {
        _syncRootRepository = syncRootRepository;
        _reconciliationService = reconciliationService;
        _timeProvider = timeProvider;
        _logger = logger;
        // A null argument falls back to AlwaysAvailableRuntimeService, so the wait in ExecuteAsync
        // never needs a null check.
        _runtimeAvailability = runtimeAvailability ?? new AlwaysAvailableRuntimeService();
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The timer uses the injected TimeProvider, so a fake provider can drive the ticks.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30), _timeProvider);
        // A do-while makes the first pass run at once instead of after the first 30-second tick.
        do
        {
            // Runs at the start of every pass, not just the first.
            await _runtimeAvailability.WaitUntilReadyAsync(stoppingToken).ConfigureAwait(false);

            IReadOnlyList<Domain.SyncRoot> roots;
            // The filter lets exceptions thrown after shutdown is requested escape ExecuteAsync
            // instead of being logged.
            try
            {
                roots = await _syncRootRepository.ListEnabledAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                // A failed listing is logged, and the next tick tries again.
                LogListFailure(_logger, exception);
                // Inside a do-while this jumps to the while condition, so the retry waits for the
                // next tick.
                continue;
            }

            // Distinct makes an account with three enabled roots get one reconcile call per pass,
            // not three.
            foreach (var accountId in roots.Select(value => value.AccountId).Distinct())
            {
                try
                {
                    await _reconciliationService.ReconcileAsync(accountId, stoppingToken)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                    when (stoppingToken.IsCancellationRequested)
                {
                    // Only a cancellation caused by stoppingToken ends the worker; any other
                    // OperationCanceledException falls to the next catch and is logged.
                    return;
                }
                catch (Exception exception)
                {
                    LogFailure(_logger, accountId, exception);
                }
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }
}
