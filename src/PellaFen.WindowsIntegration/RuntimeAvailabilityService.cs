/*
 * Tracks whether background work may run by combining network availability, system suspend and a
 * persisted user pause into one status record. Network events, power events and SetUserPausedAsync
 * all go through Update. Update replaces the record under one lock and either completes or re-arms
 * a readiness signal that WaitUntilReadyAsync waits on. The pause flag is only loaded from
 * settings in StartAsync, so before that the status reports not paused. StopAsync unsubscribes
 * from both system events.
 */
using System.Net.NetworkInformation;
using PellaFen.Application.Persistence;
using PellaFen.Application.SystemServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace PellaFen.WindowsIntegration;

public sealed class RuntimeAvailabilityService :
    IRuntimeAvailabilityService,
    IHostedService,
    IDisposable
{
    private static readonly Action<ILogger, bool, bool, Exception?> LogAvailability =
        LoggerMessage.Define<bool, bool>(
            LogLevel.Information,
            new EventId(6001, nameof(LogAvailability)),
            "Runtime availability changed: network={NetworkAvailable}, suspended={Suspended}.");

    private static readonly Action<ILogger, Exception?> LogSystemEventsUnavailable =
        LoggerMessage.Define(
            LogLevel.Warning,
            new EventId(6002, nameof(LogSystemEventsUnavailable)),
            "Windows power notifications are unavailable; network recovery remains active.");

    private readonly TimeProvider _timeProvider;
    private readonly ILogger<RuntimeAvailabilityService> _logger;
    private readonly ISettingsRepository _settingsRepository;
    /// <summary>
    /// Guards _status and _ready. Monitor locks are reentrant, so the handlers can hold the lock
    /// and then call Update, which locks again on the same thread.
    /// </summary>
    private readonly object _gate;

    private RuntimeAvailabilityStatus _status;
    /// <summary>
    /// Completed while the status is ready. It is swapped for a fresh source when the status stops
    /// being ready, so later waiters block again.
    /// </summary>
    private TaskCompletionSource _ready;
    /// <summary>
    /// Records whether the power event subscription succeeded, so Dispose removes only what was
    /// added.
    /// </summary>
    private bool _subscribed;
    private const string UserPausedSetting = "runtime.user-paused";

    public RuntimeAvailabilityService(
        TimeProvider timeProvider,
        ILogger<RuntimeAvailabilityService> logger,
        ISettingsRepository settingsRepository)
    {
        _timeProvider = timeProvider;
        _logger = logger;
        _settingsRepository = settingsRepository;
        _gate = new object();
        // The starting status takes network from the system, not suspended, not paused. _ready
        // starts incomplete even if this status is ready, but WaitUntilReadyAsync checks the
        // status first.
        _status = new RuntimeAvailabilityStatus(
            NetworkInterface.GetIsNetworkAvailable(),
            Suspended: false,
            timeProvider.GetUtcNow(),
            false);
        _ready = NewSignal();
    }

    public RuntimeAvailabilityStatus Status
    {
        get
        {
            lock (_gate)
            {
                return _status;
            }
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The network subscription sits outside the try, so a failure here fails StartAsync.
        NetworkChange.NetworkAvailabilityChanged += HandleNetworkAvailabilityChanged;
        try
        {
            // SystemEvents can throw where power notifications are unavailable. That is logged and
            // the service keeps running on network events alone.
            SystemEvents.PowerModeChanged += HandlePowerModeChanged;
            _subscribed = true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.Runtime.InteropServices.ExternalException)
        {
            LogSystemEventsUnavailable(_logger, exception);
        }

        // Any stored value other than "true", ignoring case, counts as not paused. That includes a
        // missing setting.
        var userPaused = string.Equals(
            await _settingsRepository.GetAsync(UserPausedSetting, cancellationToken).ConfigureAwait(false),
            "true",
            StringComparison.OrdinalIgnoreCase);
        // Also resets suspended to false, overwriting any power event received since subscribing.
        Update(NetworkInterface.GetIsNetworkAvailable(), false, userPaused);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the status and takes the current signal under the lock, then awaits outside it. After
    /// waking it loops and re-checks, because the status may have changed again. Cancellation ends
    /// the wait with an exception.
    /// </summary>
    public async Task WaitUntilReadyAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            Task waitTask;
            lock (_gate)
            {
                if (_status.IsReady)
                {
                    return;
                }

                waitTask = _ready.Task;
            }

            await waitTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task SetUserPausedAsync(bool paused, CancellationToken cancellationToken)
    {
        // The setting is persisted first. If SetAsync throws, the in-memory status keeps its old
        // pause value.
        await _settingsRepository.SetAsync(UserPausedSetting, paused ? "true" : "false", cancellationToken).ConfigureAwait(false);
        // The other fields are read under the same lock as the update, so a concurrent network or
        // power change is never written back stale.
        lock (_gate)
        {
            Update(_status.NetworkAvailable, _status.Suspended, paused);
        }
    }

    public void Dispose()
    {
        NetworkChange.NetworkAvailabilityChanged -= HandleNetworkAvailabilityChanged;
        if (_subscribed)
        {
            SystemEvents.PowerModeChanged -= HandlePowerModeChanged;
            _subscribed = false;
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Test hook that sets network and suspend while keeping the current pause flag.
    /// </summary>
    internal void SetForTest(bool networkAvailable, bool suspended)
    {
        Update(networkAvailable, suspended, Status.UserPaused);
    }

    private void HandleNetworkAvailabilityChanged(
        object? sender,
        NetworkAvailabilityEventArgs e)
    {
        // The other fields are read under the same lock as the update, so a concurrent pause
        // change is never reverted.
        lock (_gate)
        {
            Update(e.IsAvailable, _status.Suspended, _status.UserPaused);
        }
    }

    private void HandlePowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // The other fields are read under the same lock as the update, as for network changes.
        lock (_gate)
        {
            // Power modes other than Suspend and Resume leave the status unchanged.
            switch (e.Mode)
            {
                case PowerModes.Suspend:
                    Update(_status.NetworkAvailable, true, _status.UserPaused);
                    break;
                case PowerModes.Resume:
                    // On resume, network availability is read again from the system instead of
                    // kept from before the suspend.
                    Update(NetworkInterface.GetIsNetworkAvailable(), false, _status.UserPaused);
                    break;
            }
        }
    }

    private void Update(bool networkAvailable, bool suspended, bool userPaused)
    {
        lock (_gate)
        {
            // If nothing changed, no new record is made and nothing is logged. A ready status
            // still completes the signal, and TrySetResult is a no-op if it is already complete.
            if (_status.NetworkAvailable == networkAvailable &&
                _status.Suspended == suspended &&
                _status.UserPaused == userPaused)
            {
                if (_status.IsReady)
                {
                    _ready.TrySetResult();
                }

                return;
            }

            // Each change gets a fresh timestamp from the injected time provider.
            _status = new RuntimeAvailabilityStatus(
                networkAvailable,
                suspended,
                _timeProvider.GetUtcNow(),
                userPaused);
            // Example: going from ready to not ready finds _ready completed and replaces it. Going
            // from not ready to not ready keeps the pending source, so existing waiters keep
            // waiting.
            if (_status.IsReady)
            {
                _ready.TrySetResult();
            }
            else if (_ready.Task.IsCompleted)
            {
                _ready = NewSignal();
            }

            // The message carries only network and suspend, so a pause-only change logs values
            // that look unchanged.
            LogAvailability(_logger, networkAvailable, suspended, null);
        }
    }

    private static TaskCompletionSource NewSignal()
    {
        // TrySetResult is called while _gate is held. Asynchronous continuations keep waiters from
        // resuming inline inside that lock.
        return new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
