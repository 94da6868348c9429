using PellaFen.Application.Persistence;
using PellaFen.Stubs.GoogleStandIn;
using PellaFen.Sync;

namespace PellaFen.Tests;

/// <summary>
/// The Google stand-in and a started program host with the stand-in's default user connected;
/// the sync root is a folder in the host's temporary directory.
/// </summary>
public sealed class SyncFixture : IAsyncDisposable
{
    private readonly GoogleStandInServer _server;
    private readonly string _directory;

    private SyncFixture(GoogleStandInServer server, ProgramHost host, Guid accountId, string directory)
    {
        _server = server;
        _directory = directory;
        Host = host;
        AccountId = accountId;
    }

    public ProgramHost Host { get; private set; }

    public Guid AccountId { get; }

    public DriveStore Google => _server.Store;

    public DriveUser Owner => Google.User("owner@example.com");

    public string SyncRoot => Path.Combine(Host.Directory, "PellaFen");

    public static async Task<SyncFixture> StartAsync(Action<Microsoft.Extensions.DependencyInjection.IServiceCollection>? replace = null)
    {
        var server = await GoogleStandInServer.StartAsync();
        var directory = Directory.CreateTempSubdirectory("pellafen-").FullName;
        var host = await ProgramHost.StartAsync(directory, server, replace: replace);
        var status = await host.ConnectAsync();
        return new SyncFixture(server, host, status.AccountId!.Value, directory) { _replace = replace };
    }

    private Action<Microsoft.Extensions.DependencyInjection.IServiceCollection>? _replace;

    /// <summary>
    /// Stops the program and starts it again on the same data, as a new start of the program
    /// would; the workers then find the sync root at once.
    /// </summary>
    public async Task RestartAsync()
    {
        await Host.StopAsync();
        Host = await ProgramHost.StartAsync(_directory, _server, replace: _replace);
    }

    public string LocalPath(params string[] parts) => Path.Combine([SyncRoot, .. parts]);

    public Task<CloudProjectionResult> ProjectAsync() =>
        Host.Get<ICloudToPlaceholderService>().ProjectAsync(new CloudProjectionRequest(AccountId, SyncRoot), CancellationToken.None);

    public Task<PellaFen.Domain.SyncItem?> ItemAsync(string remoteId) =>
        Host.Get<ISyncItemRepository>().GetByRemoteIdAsync(AccountId, "google-drive", remoteId, CancellationToken.None);

    /// <summary>
    /// Polls until the condition holds, for work the host's workers do in the background.
    /// </summary>
    public async Task EventuallyAsync(Func<Task<bool>> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The condition did not hold in time." + await DescribeAsync());
            }

            await Task.Delay(200);
        }
    }


    /// <summary>
    /// The jobs and items, for a failure message.
    /// </summary>
    private async Task<string> DescribeAsync()
    {
        var jobs = await Host.Get<ISyncJobRepository>().ListRecentAsync(AccountId, 50, CancellationToken.None);
        var items = await Host.Get<ISyncItemRepository>().ListByAccountProviderAsync(AccountId, "google-drive", CancellationToken.None);
        return "\nJobs:\n" + string.Join("\n", jobs.Select(job => $"{job.Operation} {job.Status} {job.AttemptCount} {job.LastError} {job.PayloadJson}"))
            + "\nItems:\n" + string.Join("\n", items.Select(item => $"{item.RelativePath} {item.PlaceholderState} {item.InSyncState} {item.PinState}"));
    }

    public async ValueTask DisposeAsync()
    {
        await Host.DisposeAsync();
        await _server.DisposeAsync();
        Directory.Delete(_directory, recursive: true);
    }
}
