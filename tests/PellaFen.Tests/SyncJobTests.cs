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
}
