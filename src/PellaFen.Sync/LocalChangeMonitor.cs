/*
 * Runs a background loop that reads the enabled sync roots, keeps one recursive FileSystemWatcher
 * per existing root directory, and reconciles every root by its account id. Each pass then sleeps
 * until a watcher event or 30 seconds elapse, plus a one-second pause. Watcher callbacks only
 * release a semaphore capped at one, so any burst of events leads to at most one further pass. The
 * watchers are disposed when the loop exits.
 */
using PellaFen.Application.Persistence;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PellaFen.Sync;

/// <summary>
/// Watches local sync roots and reconciles filesystem changes with the local mirror.
/// </summary>
public sealed class LocalChangeMonitor(
    ISyncRootRepository syncRootRepository,
    ILocalReconciliationService reconciliationService,
    ILogger<LocalChangeMonitor> logger)
    : BackgroundService
{
    private static readonly Action<ILogger, string, Exception?> LogReconciliationFailure =
        LoggerMessage.Define<string>(
            LogLevel.Warning,
            new EventId(7201, nameof(LogReconciliationFailure)),
            "Local reconciliation failed for {LocalPath}.");

    private readonly ISyncRootRepository _syncRootRepository = syncRootRepository;
    private readonly ILocalReconciliationService _reconciliationService = reconciliationService;
    private readonly ILogger<LocalChangeMonitor> _logger = logger;
    /// <summary>
    /// Keys are full paths compared case-insensitively, matching the set built in RefreshWatchers.
    /// </summary>
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The maximum count of 1 means many events arriving before the wait leave a single pending
    /// release.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var roots = await _syncRootRepository.ListEnabledAsync(stoppingToken).ConfigureAwait(false);
                RefreshWatchers(roots);

                foreach (var root in roots)
                {
                    try
                    {
                        await _reconciliationService.ReconcileAsync(root.AccountId, stoppingToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
                    {
                        LogReconciliationFailure(_logger, root.LocalPath, exception);
                    }
                }

                // The boolean result is ignored, so a timeout and a signal both start a new pass;
                // cancellation throws out of the loop into the finally block.
                await _signal.WaitAsync(TimeSpan.FromSeconds(30), stoppingToken).ConfigureAwait(false);
                // Events raised during this pause release the semaphore again, so the next wait
                // returns at once.
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Runs on return, cancellation or exception alike.
            foreach (var watcher in _watchers.Values)
            {
                watcher.Dispose();
            }

            _watchers.Clear();
        }
    }

    private void RefreshWatchers(IReadOnlyList<Domain.SyncRoot> roots)
    {
        // Roots whose directory is missing are left out, so their watcher is dropped and is
        // created again once the directory exists on a later pass.
        var activePaths = roots
            .Where(root => Directory.Exists(root.LocalPath))
            .Select(root => Path.GetFullPath(root.LocalPath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // ToArray copies the keys first, because removing entries while enumerating the dictionary
        // would throw.
        foreach (var removedPath in _watchers.Keys.Where(path => !activePaths.Contains(path)).ToArray())
        {
            _watchers.Remove(removedPath, out var removedWatcher);
            removedWatcher?.Dispose();
        }

        // Only paths without a watcher get one; existing watchers are kept unchanged.
        foreach (var activePath in activePaths.Where(path => !_watchers.ContainsKey(path)))
        {
            var watcher = new FileSystemWatcher(activePath)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = false
            };

            watcher.Created += HandleChange;
            watcher.Changed += HandleChange;
            watcher.Deleted += HandleChange;
            watcher.Renamed += HandleRename;
            watcher.Error += HandleError;
            // Raising is enabled only after every handler is attached.
            watcher.EnableRaisingEvents = true;
            _watchers.Add(activePath, watcher);
        }
    }

    private void HandleChange(object sender, FileSystemEventArgs e)
    {
        Signal();
    }

    private void HandleRename(object sender, RenamedEventArgs e)
    {
        Signal();
    }

    /// <summary>
    /// A watcher error also triggers a pass, just as a change does.
    /// </summary>
    private void HandleError(object sender, ErrorEventArgs e)
    {
        Signal();
    }

    private void Signal()
    {
        try
        {
            // Release throws SemaphoreFullException when the count is already 1; a pass is already
            // pending then, so the exception is ignored.
            _signal.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }
}
