using System.Text;
using PellaFen.Application.Persistence;
using PellaFen.Domain;
using PellaFen.Stubs.GoogleStandIn;
using PellaFen.Sync;

namespace PellaFen.Tests;

/// <summary>
/// Each sync job run through the program's own composition on the stand-ins.
/// </summary>
public sealed class SyncJobTests
{
    [Fact]
    public async Task ProjectionCreatesPlaceholdersAndRemovesStaleOnes()
    {
        await using var sync = await SyncFixture.StartAsync();
        var docs = sync.Google.Create(sync.Owner, "Docs", DriveStore.FolderMimeType, null, []);
        var note = sync.Google.Create(sync.Owner, "note.txt", null, docs.Id, Encoding.UTF8.GetBytes("hello"));
        sync.Google.Create(sync.Owner, "a<b>.txt", null, null, Encoding.UTF8.GetBytes("odd name"));

        var result = await sync.ProjectAsync();

        Assert.Equal(0, result.FailedItems);
        Assert.Equal(5, new FileInfo(sync.LocalPath("Docs", "note.txt")).Length);
        Assert.True(File.Exists(sync.LocalPath("a_b_.txt")));
        var items = await sync.Host.Get<ISyncItemRepository>().ListByAccountProviderAsync(sync.AccountId, "google-drive", CancellationToken.None);
        Assert.Equal(3, items.Count);
        Assert.NotNull(await sync.Host.Get<IProviderStateRepository>().GetAsync(sync.AccountId, "google-drive", CloudToPlaceholderService.ChangesCursorStateKey, CancellationToken.None));

        sync.Google.Delete(sync.Owner, note);
        await sync.ProjectAsync();

        Assert.False(File.Exists(sync.LocalPath("Docs", "note.txt")));
        Assert.Null(await sync.Host.Get<ISyncItemRepository>().GetByRemoteIdAsync(sync.AccountId, "google-drive", note.Id, CancellationToken.None));
    }

    [Fact]
    public async Task OpeningCloudOnlyFileHydratesItFromDrive()
    {
        await using var sync = await SyncFixture.StartAsync();
        var report = sync.Google.Create(sync.Owner, "report.txt", null, null, Encoding.UTF8.GetBytes("quarterly numbers"));
        await sync.ProjectAsync();
        Assert.Equal(PlaceholderState.CloudOnly, (await sync.ItemAsync(report.Id))!.PlaceholderState);

        var content = await sync.Host.Platform.HydrateAsync(sync.LocalPath("report.txt"), CancellationToken.None);

        Assert.Equal("quarterly numbers", Encoding.UTF8.GetString(content));
        Assert.Equal("quarterly numbers", await File.ReadAllTextAsync(sync.LocalPath("report.txt")));
        Assert.Equal(PlaceholderState.AvailableLocally, (await sync.ItemAsync(report.Id))!.PlaceholderState);
    }

    [Fact]
    public async Task LocalChangesReachDrive()
    {
        await using var sync = await SyncFixture.StartAsync();
        var docs = sync.Google.Create(sync.Owner, "Docs", DriveStore.FolderMimeType, null, []);
        var archive = sync.Google.Create(sync.Owner, "Archive", DriveStore.FolderMimeType, null, []);
        var edited = sync.Google.Create(sync.Owner, "edit.txt", null, docs.Id, Encoding.UTF8.GetBytes("old"));
        var renamed = sync.Google.Create(sync.Owner, "before.txt", null, docs.Id, Encoding.UTF8.GetBytes("rename me"));
        var moved = sync.Google.Create(sync.Owner, "move.txt", null, docs.Id, Encoding.UTF8.GetBytes("move me"));
        var deleted = sync.Google.Create(sync.Owner, "delete.txt", null, docs.Id, Encoding.UTF8.GetBytes("delete me"));
        await sync.ProjectAsync();
        await sync.Host.Platform.HydrateAsync(sync.LocalPath("Docs", "edit.txt"), CancellationToken.None);
        await sync.RestartAsync();

        await File.WriteAllTextAsync(sync.LocalPath("Docs", "new.txt"), "brand new");
        await File.WriteAllTextAsync(sync.LocalPath("Docs", "edit.txt"), "new content");
        File.Move(sync.LocalPath("Docs", "before.txt"), sync.LocalPath("Docs", "after.txt"));
        File.Move(sync.LocalPath("Docs", "move.txt"), sync.LocalPath("Archive", "move.txt"));
        File.Delete(sync.LocalPath("Docs", "delete.txt"));

        await sync.EventuallyAsync(() => Task.FromResult(
            sync.Google.Children(sync.Owner, docs.Id).Any(file => file.Name == "new.txt" && Encoding.UTF8.GetString(file.Content) == "brand new")
            && Encoding.UTF8.GetString(sync.Google.FindAny(edited.Id)!.Content) == "new content"
            && sync.Google.FindAny(renamed.Id)!.Name == "after.txt"
            && sync.Google.FindAny(moved.Id)!.Parents.SequenceEqual([archive.Id])
            && sync.Google.FindAny(deleted.Id)!.Trashed), seconds: 60);
    }

    [Fact]
    public async Task RemoteChangesReachSyncRoot()
    {
        await using var sync = await SyncFixture.StartAsync();
        var docs = sync.Google.Create(sync.Owner, "Docs", DriveStore.FolderMimeType, null, []);
        var edited = sync.Google.Create(sync.Owner, "edit.txt", null, docs.Id, Encoding.UTF8.GetBytes("old"));
        var renamed = sync.Google.Create(sync.Owner, "old-name.txt", null, docs.Id, Encoding.UTF8.GetBytes("rename me"));
        var deleted = sync.Google.Create(sync.Owner, "gone.txt", null, docs.Id, Encoding.UTF8.GetBytes("delete me"));
        await sync.ProjectAsync();
        await sync.RestartAsync();

        sync.Google.Create(sync.Owner, "remote.txt", null, docs.Id, Encoding.UTF8.GetBytes("made in the cloud"));
        sync.Google.WriteContent(sync.Owner, edited, Encoding.UTF8.GetBytes("edited in the cloud"));
        sync.Google.Update(sync.Owner, renamed, "new-name.txt", null, null, null, null);
        sync.Google.Update(sync.Owner, deleted, null, true, null, null, null);

        await sync.EventuallyAsync(() => Task.FromResult(
            File.Exists(sync.LocalPath("Docs", "remote.txt"))
            && new FileInfo(sync.LocalPath("Docs", "edit.txt")).Length == "edited in the cloud".Length
            && File.Exists(sync.LocalPath("Docs", "new-name.txt")) && !File.Exists(sync.LocalPath("Docs", "old-name.txt"))
            && !File.Exists(sync.LocalPath("Docs", "gone.txt"))), seconds: 60);
        Assert.Equal("made in the cloud", Encoding.UTF8.GetString(await sync.Host.Platform.HydrateAsync(sync.LocalPath("Docs", "remote.txt"), CancellationToken.None)));
    }

    [Fact]
    public async Task ConflictsAreListedAndResolvedAsTheirNamesSay()
    {
        // The local scan is left out: an edit it sees just before a Keep cloud decision is uploaded
        // after the cloud copy is restored, which on Windows reads the restored content back
        // through hydration; the stand-in cannot hydrate a plain read. The edits on both sides meet
        // in the remote change path.
        await using var sync = await SyncFixture.StartAsync(services =>
            services.RemoveAll(descriptor => descriptor.ImplementationType == typeof(LocalChangeMonitor)));
        var files = new[] { "local.txt", "cloud.txt", "both.txt" }
            .Select(name => sync.Google.Create(sync.Owner, name, null, null, Encoding.UTF8.GetBytes("base " + name)))
            .ToArray();
        await sync.ProjectAsync();
        foreach (var file in files)
        {
            await sync.Host.Platform.HydrateAsync(sync.LocalPath(file.Name), CancellationToken.None);
        }

        await sync.Host.StopAsync();
        foreach (var file in files)
        {
            await File.WriteAllTextAsync(sync.LocalPath(file.Name), "local edit of " + file.Name);
            sync.Google.WriteContent(sync.Owner, file, Encoding.UTF8.GetBytes("cloud edit of " + file.Name));
        }

        await sync.RestartAsync();
        var conflicts = sync.Host.Get<IConflictResolutionService>();
        IReadOnlyList<SyncConflict> listed = [];
        await sync.EventuallyAsync(async () =>
        {
            listed = await conflicts.ListAsync(sync.AccountId, CancellationToken.None);
            return listed.Select(conflict => conflict.RemoteId).Distinct().Count() == 3;
        });
        Assert.Equal(3, listed.Count);
        SyncConflict For(DriveFile file) => listed.Single(conflict => conflict.RemoteId == file.Id);

        await conflicts.ResolveAsync(sync.AccountId, For(files[0]).Id, ConflictResolution.KeepLocal, CancellationToken.None);
        await conflicts.ResolveAsync(sync.AccountId, For(files[1]).Id, ConflictResolution.KeepCloud, CancellationToken.None);
        var both = await conflicts.ResolveAsync(sync.AccountId, For(files[2]).Id, ConflictResolution.KeepBoth, CancellationToken.None);

        Assert.Empty(await conflicts.ListAsync(sync.AccountId, CancellationToken.None));
        Assert.Equal("local edit of both.txt", await File.ReadAllTextAsync(sync.LocalPath(both.PreservedCopyPath!)));
        await sync.EventuallyAsync(async () =>
            Encoding.UTF8.GetString(sync.Google.FindAny(files[0].Id)!.Content) == "local edit of local.txt"
            && (await sync.Host.Get<ISyncJobRepository>().GetStatisticsAsync(sync.AccountId, CancellationToken.None)).Active == 0);
        Assert.Equal("cloud edit of cloud.txt", Encoding.UTF8.GetString(await sync.Host.Platform.HydrateAsync(sync.LocalPath("cloud.txt"), CancellationToken.None)));
        Assert.Equal("cloud edit of both.txt", Encoding.UTF8.GetString(await sync.Host.Platform.HydrateAsync(sync.LocalPath("both.txt"), CancellationToken.None)));
        Assert.Equal("cloud edit of cloud.txt", Encoding.UTF8.GetString(sync.Google.FindAny(files[1].Id)!.Content));
    }
}
