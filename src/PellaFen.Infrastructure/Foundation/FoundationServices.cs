using Microsoft.Extensions.Hosting;
using PellaFen.Application.Persistence;
using PellaFen.Application.SystemServices;

namespace PellaFen.Infrastructure.Foundation;

/// <summary>
/// Migrates the database once and puts jobs that a previous run left running back in the queue.
/// </summary>
public sealed class FoundationInitializer : IFoundationInitializer
{
    private readonly IDatabaseMigrator _migrator;
    private readonly ISyncJobRepository _jobs;
    private readonly TimeProvider _timeProvider;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _initialized;

    public FoundationInitializer(IDatabaseMigrator migrator, ISyncJobRepository jobs, TimeProvider timeProvider)
    {
        _migrator = migrator;
        _jobs = jobs;
        _timeProvider = timeProvider;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_initialized)
            {
                return;
            }

            await _migrator.MigrateAsync(cancellationToken).ConfigureAwait(false);
            await _jobs.RecoverInterruptedAsync(_timeProvider.GetUtcNow(), cancellationToken).ConfigureAwait(false);
            _initialized = true;
        }
        finally
        {
            _gate.Release();
        }
    }
}

public sealed class FoundationStatusService : IFoundationStatusService
{
    private readonly IDatabaseMigrator _migrator;
    private readonly IAppDataPaths _paths;
    private readonly TimeProvider _timeProvider;

    public FoundationStatusService(IDatabaseMigrator migrator, IAppDataPaths paths, TimeProvider timeProvider)
    {
        _migrator = migrator;
        _paths = paths;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Ready once at least the first migration is applied; the version is the highest applied one.
    /// </summary>
    public async Task<FoundationStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        var version = await _migrator.GetCurrentVersionAsync(cancellationToken).ConfigureAwait(false);
        return new FoundationStatus(version > 0, version, _paths.DatabasePath, _timeProvider.GetUtcNow());
    }
}

/// <summary>
/// Registered before the sync services, so storage is ready before any of them starts.
/// </summary>
public sealed class FoundationHostedService : IHostedService
{
    private readonly IFoundationInitializer _initializer;

    public FoundationHostedService(IFoundationInitializer initializer)
    {
        _initializer = initializer;
    }

    public Task StartAsync(CancellationToken cancellationToken) => _initializer.InitializeAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
