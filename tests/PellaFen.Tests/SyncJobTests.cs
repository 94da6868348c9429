using System.Text;
using Microsoft.Data.Sqlite;
using PellaFen.Application.Cloud;
using PellaFen.Application.Persistence;
using PellaFen.Application.SystemServices;
using PellaFen.Domain;
using PellaFen.Stubs.GoogleStandIn;
using PellaFen.Sync;
using PellaFen.WindowsIntegration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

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
        // A null parent puts the folder at the Drive root; folders are created with no content.
        var docs = sync.Google.Create(sync.Owner, "Docs", DriveStore.FolderMimeType, null, []);
        var note = sync.Google.Create(sync.Owner, "note.txt", null, docs.Id, Encoding.UTF8.GetBytes("hello"));
        // The name has characters Windows forbids; the check below expects `a<b>.txt` to land
        // locally as `a_b_.txt`.
        sync.Google.Create(sync.Owner, "a<b>.txt", null, null, Encoding.UTF8.GetBytes("odd name"));

        // A first projection with no stored cursor builds the whole tree from Drive.
        var result = await sync.ProjectAsync();

        Assert.Equal(0, result.FailedItems);
        // "hello" is 5 UTF-8 bytes, so the placeholder must report the Drive size even before any
        // hydration.
        Assert.Equal(5, new FileInfo(sync.LocalPath("Docs", "note.txt")).Length);
        Assert.True(File.Exists(sync.LocalPath("a_b_.txt")));
        var items = await sync.Host.Get<ISyncItemRepository>().ListByAccountProviderAsync(sync.AccountId, "google-drive", CancellationToken.None);
        // Three rows: the Docs folder, note.txt and the renamed odd-name file.
        Assert.Equal(3, items.Count);
        // The first projection must store a changes cursor, or the next pass could not ask Drive
        // only for what changed.
        Assert.NotNull(await sync.Host.Get<IProviderStateRepository>().GetAsync(sync.AccountId, "google-drive", CloudToPlaceholderService.ChangesCursorStateKey, CancellationToken.None));

        sync.Google.Delete(sync.Owner, note);
        // The second pass sees the deletion through the changes cursor and must drop both the
        // placeholder and its repository row.
        await sync.ProjectAsync();

        Assert.False(File.Exists(sync.LocalPath("Docs", "note.txt")));
        Assert.Null(await sync.Host.Get<ISyncItemRepository>().GetByRemoteIdAsync(sync.AccountId, "google-drive", note.Id, CancellationToken.None));

        // A placeholder whose apply failed, here for a plain file in its way, is applied once the way is clear.
        sync.Google.Create(sync.Owner, "late.txt", null, docs.Id, Encoding.UTF8.GetBytes("late"));
        // A plain file written at the placeholder's path blocks the apply, so this pass reports
        // exactly one failed item.
        await File.WriteAllTextAsync(sync.LocalPath("Docs", "late.txt"), "in the way");
        Assert.Equal(1, (await sync.ProjectAsync()).FailedItems);
        File.Delete(sync.LocalPath("Docs", "late.txt"));
        // With the blocking file gone, the next pass retries the failed item even though Drive did
        // not change it again.
        Assert.Equal(0, (await sync.ProjectAsync()).FailedItems);
        // "late" is 4 bytes, which shows the retried placeholder carries the Drive size.
        Assert.Equal(4, new FileInfo(sync.LocalPath("Docs", "late.txt")).Length);
    }

    [Fact]
    public async Task OpeningCloudOnlyFileHydratesItFromDrive()
    {
        await using var sync = await SyncFixture.StartAsync();
        var report = sync.Google.Create(sync.Owner, "report.txt", null, null, Encoding.UTF8.GetBytes("quarterly numbers"));
        await sync.ProjectAsync();
        // Projection alone leaves the file cloud-only; no content is on disk yet.
        Assert.Equal(PlaceholderState.CloudOnly, (await sync.ItemAsync(report.Id))!.PlaceholderState);

        var content = await sync.Host.Platform.HydrateAsync(sync.LocalPath("report.txt"), CancellationToken.None);

        Assert.Equal("quarterly numbers", Encoding.UTF8.GetString(content));
        Assert.Equal("quarterly numbers", await File.ReadAllTextAsync(sync.LocalPath("report.txt")));
        // Hydration must also mark the repository item as locally available, not only fill the
        // file.
        Assert.Equal(PlaceholderState.AvailableLocally, (await sync.ItemAsync(report.Id))!.PlaceholderState);

        // A Drive edit of the opened file that Sync now leaves alone still arrives.
        var version = (await sync.ItemAsync(report.Id))!.RemoteVersion;
        sync.Google.WriteContent(sync.Owner, report, Encoding.UTF8.GetBytes("QUARTERLY NUMBERS"));
        await sync.ProjectAsync();
        // The wait needs both conditions: a changed RemoteVersion and an InSync state, so a
        // half-applied update does not count.
        await sync.EventuallyAsync(async () => (await sync.ItemAsync(report.Id)) is { InSyncState: InSyncState.InSync } item && item.RemoteVersion != version);
        Assert.Equal("QUARTERLY NUMBERS", Encoding.UTF8.GetString(await sync.Host.Platform.HydrateAsync(sync.LocalPath("report.txt"), CancellationToken.None)));
    }

    [Fact]
    public async Task LocalChangesReachDrive()
    {
        await using var sync = await SyncFixture.StartAsync();
        var docs = sync.Google.Create(sync.Owner, "Docs", DriveStore.FolderMimeType, null, []);
        var archive = sync.Google.Create(sync.Owner, "Archive", DriveStore.FolderMimeType, null, []);
        var edited = sync.Google.Create(sync.Owner, "edit.txt", null, docs.Id, Encoding.UTF8.GetBytes("old"));
        var renamed = sync.Google.Create(sync.Owner, "日本語メモ.txt", null, docs.Id, Encoding.UTF8.GetBytes("rename me"));
        var moved = sync.Google.Create(sync.Owner, "move.txt", null, docs.Id, Encoding.UTF8.GetBytes("move me"));
        var deleted = sync.Google.Create(sync.Owner, "delete.txt", null, docs.Id, Encoding.UTF8.GetBytes("delete me"));
        await sync.ProjectAsync();
        // Only edit.txt is hydrated before its content is overwritten; the other existing files
        // are just renamed, moved or deleted as placeholders.
        await sync.Host.Platform.HydrateAsync(sync.LocalPath("Docs", "edit.txt"), CancellationToken.None);
        // The restart comes after projection and hydration, so the local edits below happen with
        // the host running again.
        await sync.RestartAsync();

        // Five kinds of local change are made: create, edit, rename with a non-ASCII name, move
        // across folders, and delete.
        await File.WriteAllTextAsync(sync.LocalPath("Docs", "new.txt"), "brand new");
        await File.WriteAllTextAsync(sync.LocalPath("Docs", "edit.txt"), "new content");
        File.Move(sync.LocalPath("Docs", "日本語メモ.txt"), sync.LocalPath("Docs", "日本語メモ (改訂).txt"));
        File.Move(sync.LocalPath("Docs", "move.txt"), sync.LocalPath("Archive", "move.txt"));
        File.Delete(sync.LocalPath("Docs", "delete.txt"));

        // The wait allows up to 60 seconds. A local delete must show up in Drive as trashed, and
        // the file must still be there, since FindAny returns it.
        await sync.EventuallyAsync(() => Task.FromResult(
            sync.Google.Children(sync.Owner, docs.Id).Any(file => file.Name == "new.txt" && Encoding.UTF8.GetString(file.Content) == "brand new")
            && Encoding.UTF8.GetString(sync.Google.FindAny(edited.Id)!.Content) == "new content"
            && sync.Google.FindAny(renamed.Id)!.Name == "日本語メモ (改訂).txt"
            && sync.Google.FindAny(moved.Id)!.Parents.SequenceEqual([archive.Id])
            && sync.Google.FindAny(deleted.Id)!.Trashed), seconds: 60);

        // A renamed or moved item is in sync once Drive has it, so a later Drive edit reaches it.
        await sync.EventuallyAsync(async () =>
            (await sync.ItemAsync(renamed.Id))!.InSyncState == InSyncState.InSync
            && (await sync.ItemAsync(moved.Id))!.InSyncState == InSyncState.InSync);
        // A Drive edit of the renamed file checks that the rename left the item tracked under its
        // new local name.
        sync.Google.WriteContent(sync.Owner, sync.Google.FindAny(renamed.Id)!, Encoding.UTF8.GetBytes("edited in the cloud"));
        // "edited in the cloud" is 19 ASCII characters, so 19 bytes on disk means the new content
        // reached the renamed path.
        await sync.EventuallyAsync(async () =>
            new FileInfo(sync.LocalPath("Docs", "日本語メモ (改訂).txt")).Length == "edited in the cloud".Length
            && (await sync.ItemAsync(renamed.Id))!.InSyncState == InSyncState.InSync);
        // None of the local changes should have raised a conflict.
        Assert.Empty(await sync.Host.Get<IConflictResolutionService>().ListAsync(sync.AccountId, CancellationToken.None));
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

        // Four Drive-side changes are made while the host runs: a new file, a content edit, a
        // rename and a trash.
        sync.Google.Create(sync.Owner, "remote.txt", null, docs.Id, Encoding.UTF8.GetBytes("made in the cloud"));
        sync.Google.WriteContent(sync.Owner, edited, Encoding.UTF8.GetBytes("edited in the cloud"));
        // Update's third argument is the new name; the remaining nulls leave other properties
        // unchanged.
        sync.Google.Update(sync.Owner, renamed, "new-name.txt", null, null, null, null);
        // Passing true as the fourth argument trashes the file; the sync root must then lose it.
        sync.Google.Update(sync.Owner, deleted, null, true, null, null, null);

        await sync.EventuallyAsync(() => Task.FromResult(
            File.Exists(sync.LocalPath("Docs", "remote.txt"))
            && new FileInfo(sync.LocalPath("Docs", "edit.txt")).Length == "edited in the cloud".Length
            && File.Exists(sync.LocalPath("Docs", "new-name.txt")) && !File.Exists(sync.LocalPath("Docs", "old-name.txt"))
            && !File.Exists(sync.LocalPath("Docs", "gone.txt"))), seconds: 60);
        // The new remote file arrives as a placeholder, so its content is read through hydration.
        Assert.Equal("made in the cloud", Encoding.UTF8.GetString(await sync.Host.Platform.HydrateAsync(sync.LocalPath("Docs", "remote.txt"), CancellationToken.None)));
    }

    [Fact]
    public async Task ConflictsAreListedAndResolvedAsTheirNamesSay()
    {
        // The local scan's worker is left out: an edit it sees just before a Keep cloud decision is
        // uploaded after the cloud copy is restored, which on Windows reads the restored content
        // back through hydration; the stand-in cannot hydrate a plain read. The edits on both sides
        // meet in the remote change path, and one scan pass runs while the decisions are made.
        await using var sync = await SyncFixture.StartAsync(services =>
            services.RemoveAll(descriptor => descriptor.ImplementationType == typeof(LocalChangeMonitor)));
        // Each file starts with "base <name>", so later reads can tell base, local and cloud
        // content apart.
        var files = new[] { "local.txt", "cloud.txt", "both.txt" }
            .Select(name => sync.Google.Create(sync.Owner, name, null, null, Encoding.UTF8.GetBytes("base " + name)))
            .ToArray();
        await sync.ProjectAsync();
        // Hydrating first means the local writes below change real content instead of cloud-only
        // placeholders.
        foreach (var file in files)
        {
            await sync.Host.Platform.HydrateAsync(sync.LocalPath(file.Name), CancellationToken.None);
        }

        // With the host stopped, the local and Drive edits happen while nothing syncs, so on
        // restart each file has changed on both sides.
        await sync.Host.StopAsync();
        foreach (var file in files)
        {
            await File.WriteAllTextAsync(sync.LocalPath(file.Name), "local edit of " + file.Name);
            sync.Google.WriteContent(sync.Owner, file, Encoding.UTF8.GetBytes("cloud edit of " + file.Name));
        }

        await sync.RestartAsync();
        var conflicts = sync.Host.Get<IConflictResolutionService>();
        IReadOnlyList<SyncConflict> listed = [];
        // Polling counts distinct remote ids; the assertion after it then checks that no file got
        // a second conflict row.
        await sync.EventuallyAsync(async () =>
        {
            listed = await conflicts.ListAsync(sync.AccountId, CancellationToken.None);
            return listed.Select(conflict => conflict.RemoteId).Distinct().Count() == 3;
        });
        Assert.Equal(3, listed.Count);
        // Maps a Drive file to its single listed conflict, looked up by remote id.
        SyncConflict For(DriveFile file) => listed.Single(conflict => conflict.RemoteId == file.Id);

        // Keep both refused for want of the local file leaves the conflict's deferred job queued.
        var away = Path.Combine(sync.Host.Directory, "both.txt");
        File.Move(sync.LocalPath("both.txt"), away);
        // Keep both needs the local file to preserve a copy, so with both.txt moved away the call
        // throws IOException.
        await Assert.ThrowsAsync<IOException>(() => conflicts.ResolveAsync(sync.AccountId, For(files[2]).Id, ConflictResolution.KeepBoth, CancellationToken.None));
        // The refused resolution must leave the conflict's UpdatePlaceholder job active, so a
        // later resolution can still apply it.
        Assert.True(await sync.Host.Get<ISyncJobRepository>().HasActiveOperationAsync(For(files[2]).ItemId, SyncJobOperation.UpdatePlaceholder, CancellationToken.None));
        File.Move(away, sync.LocalPath("both.txt"));

        // The reconciliation pass is started but not awaited. The 500 ms delay lets it begin
        // before the resolutions are made.
        var pass = sync.Host.Get<ILocalReconciliationService>().ReconcileAsync(sync.AccountId, CancellationToken.None);
        await Task.Delay(500);

        await conflicts.ResolveAsync(sync.AccountId, For(files[0]).Id, ConflictResolution.KeepLocal, CancellationToken.None);
        await conflicts.ResolveAsync(sync.AccountId, For(files[1]).Id, ConflictResolution.KeepCloud, CancellationToken.None);
        var both = await conflicts.ResolveAsync(sync.AccountId, For(files[2]).Id, ConflictResolution.KeepBoth, CancellationToken.None);
        // Awaiting the pass here surfaces any exception it threw while the decisions were made.
        await pass;

        Assert.Empty(await conflicts.ListAsync(sync.AccountId, CancellationToken.None));
        // PreservedCopyPath is relative to the sync root and holds the local edit that Keep both
        // set aside.
        Assert.Equal("local edit of both.txt", await File.ReadAllTextAsync(sync.LocalPath(both.PreservedCopyPath!)));
        // The wait needs both the upload of local.txt's local edit and no active jobs left, so the
        // checks below see a settled state.
        await sync.EventuallyAsync(async () =>
            Encoding.UTF8.GetString(sync.Google.FindAny(files[0].Id)!.Content) == "local edit of local.txt"
            && (await sync.Host.Get<ISyncJobRepository>().GetStatisticsAsync(sync.AccountId, CancellationToken.None)).Active == 0);
        Assert.Equal("cloud edit of cloud.txt", Encoding.UTF8.GetString(await sync.Host.Platform.HydrateAsync(sync.LocalPath("cloud.txt"), CancellationToken.None)));
        // After Keep both, the original name holds the cloud edit, while the preserved copy holds
        // the local one.
        Assert.Equal("cloud edit of both.txt", Encoding.UTF8.GetString(await sync.Host.Platform.HydrateAsync(sync.LocalPath("both.txt"), CancellationToken.None)));
        // Keep cloud must not upload the local edit over Drive's copy.
        Assert.Equal("cloud edit of cloud.txt", Encoding.UTF8.GetString(sync.Google.FindAny(files[1].Id)!.Content));
    }

    [Fact]
    public async Task KeepOnDeviceHydratesAndPinsAndFreeUpSpaceDehydrates()
    {
        await using var sync = await SyncFixture.StartAsync();
        var first = sync.Google.Create(sync.Owner, "first.txt", null, null, Encoding.UTF8.GetBytes("first file"));
        var second = sync.Google.Create(sync.Owner, "second.txt", null, null, Encoding.UTF8.GetBytes("second"));
        await sync.ProjectAsync();
        var pinning = sync.Host.Get<ICloudPinningService>();

        // Always keep on device pins and hydrates every file of the account.
        var kept = await pinning.AlwaysKeepOnDeviceAsync(sync.AccountId, CancellationToken.None);

        // 16 bytes is "first file" (10) plus "second" (6), across the two pinned files.
        Assert.Equal((2, 16L), (kept.FilesPinned, kept.LogicalBytesProcessed));
        Assert.Equal("first file", await File.ReadAllTextAsync(sync.LocalPath("first.txt")));
        var pinnedState = await sync.Host.Platform.GetPlaceholderStateAsync(sync.SyncRoot, "second.txt", CancellationToken.None);
        // The platform's view of second.txt must show it pinned with all 6 bytes on disk.
        Assert.Equal((PinState.Pinned, 6L), (pinnedState!.PinState, pinnedState.OnDiskDataSize));
        Assert.Equal((PinState.Pinned, PlaceholderState.AvailableLocally), ((await sync.ItemAsync(first.Id))!.PinState, (await sync.ItemAsync(first.Id))!.PlaceholderState));

        // Free up space is the reverse: it unpins and dehydrates every file.
        var freed = await pinning.FreeUpSpaceAsync(sync.AccountId, CancellationToken.None);

        // Both files are unpinned and dehydrated, and the same 16 logical bytes are processed.
        Assert.Equal((2, 2, 16L), (freed.FilesUnpinned, freed.FilesDehydrated, freed.LogicalBytesProcessed));
        var freedState = await sync.Host.Platform.GetPlaceholderStateAsync(sync.SyncRoot, "second.txt", CancellationToken.None);
        // Zero bytes on disk after dehydration while the file stays listed as a placeholder.
        Assert.Equal((PinState.Unpinned, 0L), (freedState!.PinState, freedState.OnDiskDataSize));
        Assert.Equal(PlaceholderState.CloudOnly, (await sync.ItemAsync(second.Id))!.PlaceholderState);
    }

    [Fact]
    public async Task PrivateFolderIsCreatedSharedAndManagedByItsOwnerOnly()
    {
        await using var sync = await SyncFixture.StartAsync();
        // Team is owned by the account owner. Theirs is created inside it by another user, who
        // then grants the owner writer access, so the owner can edit it but does not own it.
        var team = sync.Google.Create(sync.Owner, "Team", DriveStore.FolderMimeType, null, []);
        var member = sync.Google.User("member@example.com");
        sync.Google.Grant(sync.Owner, team, "user", "writer", member.Email, null);
        var theirs = sync.Google.Create(member, "Theirs", DriveStore.FolderMimeType, team.Id, []);
        sync.Google.Update(member, theirs, null, null, true, null, null);
        sync.Google.Grant(member, theirs, "user", "writer", sync.Owner.Email, null);
        await sync.ProjectAsync();
        var folders = sync.Host.Get<IPrivateFolderService>();
        var access = sync.Host.Get<IFolderAccessService>();

        // The folder is requested with one Viewer member.
        var created = await folders.CreateAsync(
            new CreatePrivateFolderRequest(sync.AccountId, "Finance", [new PrivateFolderMember("auditor@example.com", CloudPermissionRole.Viewer)]),
            CancellationToken.None);

        var folder = sync.Google.FindAny(created.RemoteId)!;
        // A private folder must not inherit the permissions of its parent.
        Assert.True(folder.InheritedPermissionsDisabled);
        // CloudPermissionRole.Viewer is granted on Drive as the "reader" role.
        Assert.Equal("reader", sync.Google.RoleOf(sync.Google.User("auditor@example.com"), folder));
        Assert.Contains(await folders.ListAsync(sync.AccountId, CancellationToken.None), summary => summary.RemoteId == created.RemoteId && summary.RelativePath == "Finance");
        // Creation also makes the folder locally under the sync root.
        Assert.True(Directory.Exists(sync.LocalPath("Finance")));

        // The email is passed with surrounding spaces; the lookup below finds it trimmed.
        await access.GrantAccessAsync(sync.AccountId, created.RemoteId, " partner@example.com ", CloudPermissionRole.Viewer, CancellationToken.None);
        var partner = (await access.GetPermissionsAsync(sync.AccountId, created.RemoteId, true, CancellationToken.None))
            .Single(permission => permission.PrincipalEmail == "partner@example.com");
        // Editor maps to Drive's "writer" role, as the next assertion checks.
        await access.ChangeRoleAsync(sync.AccountId, created.RemoteId, partner.ProviderPermissionId, CloudPermissionRole.Editor, CancellationToken.None);
        Assert.Equal("writer", sync.Google.RoleOf(sync.Google.User("partner@example.com"), folder));
        // After revoking, RoleOf returns null, meaning the partner has no role at all.
        await access.RevokeAccessAsync(sync.AccountId, created.RemoteId, partner.ProviderPermissionId, CancellationToken.None);
        Assert.Null(sync.Google.RoleOf(sync.Google.User("partner@example.com"), folder));
        // The audit log must hold the three allowed actions in the order they happened.
        Assert.Equal(
            [AccessAuditAction.Granted, AccessAuditAction.RoleChanged, AccessAuditAction.Revoked],
            await AuditActionsAsync(sync, created.RemoteId, AccessAuditAction.Granted, AccessAuditAction.RoleChanged, AccessAuditAction.Revoked));

        // The owner has writer access to Theirs but does not own it, so managing access there is
        // refused, and Drive is left without a partner permission.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            access.GrantAccessAsync(sync.AccountId, theirs.Id, "partner@example.com", CloudPermissionRole.Viewer, CancellationToken.None));
        Assert.Null(sync.Google.RoleOf(sync.Google.User("partner@example.com"), theirs));
    }

    [Fact]
    public async Task RevokedAccessRemovesSyncedPlaceholdersAndKeepsUnsyncedEdits()
    {
        await using var sync = await SyncFixture.StartAsync();
        var team = sync.Google.Create(sync.Owner, "Team", DriveStore.FolderMimeType, null, []);
        var member = sync.Google.User("member@example.com");
        sync.Google.Grant(sync.Owner, team, "user", "writer", member.Email, null);
        var shared = sync.Google.Create(member, "Shared", DriveStore.FolderMimeType, team.Id, []);
        sync.Google.Update(member, shared, null, null, true, null, null);
        sync.Google.Grant(member, shared, "user", "writer", sync.Owner.Email, null);
        sync.Google.Create(member, "synced.txt", null, shared.Id, Encoding.UTF8.GetBytes("synced"));
        var edited = sync.Google.Create(member, "edited.txt", null, shared.Id, Encoding.UTF8.GetBytes("original"));
        await sync.ProjectAsync();
        await sync.Host.Platform.HydrateAsync(sync.LocalPath("Team", "Shared", "edited.txt"), CancellationToken.None);
        await File.WriteAllTextAsync(sync.LocalPath("Team", "Shared", "edited.txt"), "unsynced local edit");

        // Only the owner's direct permission on Shared is picked; an inherited one from Team is
        // not what the member revokes.
        var ownerPermission = sync.Google.Permissions(shared).Single(entry => entry.Permission.EmailAddress == sync.Owner.Email && !entry.Inherited);
        sync.Google.Revoke(member, shared, ownerPermission.Permission.Id);
        // Reconciliation runs directly instead of waiting for a worker, so its counts can be
        // checked.
        var result = await sync.Host.Get<IPermissionReconciliationService>().ReconcileAsync(sync.AccountId, CancellationToken.None);

        // The edit and the folder that holds it stay.
        Assert.Equal((1, 2), (result.AccessRevoked, result.UnsyncedItemsPreserved));
        // The synced file had no local changes and is removed with the lost access.
        Assert.False(File.Exists(sync.LocalPath("Team", "Shared", "synced.txt")));
        Assert.Equal("unsynced local edit", await File.ReadAllTextAsync(sync.LocalPath("Team", "Shared", "edited.txt")));
        // The kept file is marked AccessRevoked instead of being deleted.
        Assert.Equal(PlaceholderState.AccessRevoked, (await sync.ItemAsync(edited.Id))!.PlaceholderState);
        // The dashboard counts one access warning for the revoked folder.
        Assert.Equal(1, (await sync.Host.Get<IProductDashboardService>().GetSnapshotAsync(sync.AccountId, CancellationToken.None)).AccessWarnings);
    }

    [Fact]
    public async Task PausedWorkersWaitAndQueuedWorkRunsAfterResume()
    {
        // The real availability service, set ready by hand: its hosted start listens to Windows
        // power events and is left out.
        await using var sync = await SyncFixture.StartAsync(services => services.Replace(
            ServiceDescriptor.Singleton<IRuntimeAvailabilityService>(provider => provider.GetRequiredService<RuntimeAvailabilityService>())));
        sync.Google.Create(sync.Owner, "Docs", DriveStore.FolderMimeType, null, []);
        await sync.ProjectAsync();
        await sync.RestartAsync();
        var availability = sync.Host.Get<RuntimeAvailabilityService>();
        // Network up and not suspended: the user pause set next is then the only thing stopping
        // the workers.
        availability.SetForTest(networkAvailable: true, suspended: false);
        await availability.SetUserPausedAsync(true, CancellationToken.None);

        await File.WriteAllTextAsync(sync.LocalPath("Docs", "queued.txt"), "waits for resume");
        var jobs = sync.Host.Get<ISyncJobRepository>();
        // The local write becomes exactly one pending job.
        await sync.EventuallyAsync(async () => (await jobs.GetStatisticsAsync(sync.AccountId, CancellationToken.None)).Pending == 1);
        // Five seconds of waiting with the job still pending shows the paused workers never claim
        // it.
        await Task.Delay(TimeSpan.FromSeconds(5));
        Assert.Equal(1, (await jobs.GetStatisticsAsync(sync.AccountId, CancellationToken.None)).Pending);
        // Drive is searched in the root's child folders, where Docs is, and queued.txt must not be
        // there yet.
        Assert.DoesNotContain(sync.Google.Children(sync.Owner, "root").SelectMany(folder => sync.Google.Children(sync.Owner, folder.Id)), file => file.Name == "queued.txt");

        // A shutdown during the job's stability wait records it for a retry rather than leaving it claimed.
        using (var shutdown = new CancellationTokenSource(TimeSpan.FromMilliseconds(300)))
        {
            // The processor is called directly for a batch of one, with a 300 ms token, so
            // cancellation falls inside the job's wait.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => sync.Host.Get<ILocalToCloudJobProcessor>().ProcessBatchAsync(1, shutdown.Token));
        }
        var statistics = await jobs.GetStatisticsAsync(sync.AccountId, CancellationToken.None);
        // Zero running and one retry-scheduled: the cancelled claim was handed back as a retry.
        Assert.Equal((0, 1), (statistics.Running, statistics.RetryScheduled));

        // Resuming lets the workers pick up the retry-scheduled job and upload it.
        await availability.SetUserPausedAsync(false, CancellationToken.None);

        await sync.EventuallyAsync(() => Task.FromResult(
            sync.Google.Children(sync.Owner, "root").SelectMany(folder => sync.Google.Children(sync.Owner, folder.Id)).Any(file => file.Name == "queued.txt")));
    }

    [Fact]
    public async Task DashboardAndActivityReflectWhatRan()
    {
        await using var sync = await SyncFixture.StartAsync();
        var docs = sync.Google.Create(sync.Owner, "Docs", DriveStore.FolderMimeType, null, []);
        sync.Google.Create(sync.Owner, "cloud.txt", null, docs.Id, Encoding.UTF8.GetBytes("0123456789"));
        await sync.ProjectAsync();
        await sync.RestartAsync();
        await File.WriteAllTextAsync(sync.LocalPath("Docs", "local.txt"), "abcde");
        var dashboard = sync.Host.Get<IProductDashboardService>();
        // A succeeded job means the upload of local.txt has run, so the snapshot below includes
        // it.
        await sync.EventuallyAsync(async () => (await dashboard.GetSnapshotAsync(sync.AccountId, CancellationToken.None)).Jobs.Succeeded > 0);

        var snapshot = await dashboard.GetSnapshotAsync(sync.AccountId, CancellationToken.None);

        // Two files (cloud.txt and local.txt) and one folder. Cloud bytes are 10 + 5 = 15; only
        // local.txt's 5 bytes count as offline.
        Assert.Equal((2, 1, 15L, 5L), (snapshot.Files, snapshot.Folders, snapshot.CloudLogicalBytes, snapshot.OfflineLogicalBytes));
        // Two items are cloud-only, none are in conflict, and no jobs are still active.
        Assert.Equal((2, 0, 0), (snapshot.CloudOnlyItems, snapshot.UnresolvedConflicts, snapshot.Jobs.Active));
        Assert.Equal(sync.SyncRoot, snapshot.LocalPath);
        // Exactly one activity entry is listed, the upload; projection adds none.
        var upload = Assert.Single(await dashboard.ListRecentActivityAsync(sync.AccountId, 10, CancellationToken.None));
        Assert.Equal((SyncJobOperation.Upload, SyncJobStatus.Succeeded), (upload.Operation, upload.Status));
    }

    /// <summary>
    /// The allowed audit rows of the given actions written for a folder, oldest first.
    /// </summary>
    private static async Task<AccessAuditAction[]> AuditActionsAsync(SyncFixture sync, string remoteId, params AccessAuditAction[] actions)
    {
        // Reads the app's own SQLite database at the path the host reports, since the audit rows
        // are checked straight from their table.
        await using var connection = new SqliteConnection($"Data Source={sync.Host.Get<IAppDataPaths>().DatabasePath}");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // Refused attempts are filtered out by Allowed = 1, and OccurredUtc gives oldest-first
        // order.
        command.CommandText = "SELECT Action FROM AccessAuditLog WHERE RemoteId = $remoteId AND Allowed = 1 ORDER BY OccurredUtc;";
        command.Parameters.AddWithValue("$remoteId", remoteId);
        var found = new List<AccessAuditAction>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // The Action column holds the enum's integer value.
            found.Add((AccessAuditAction)reader.GetInt32(0));
        }

        // Keeps only the requested actions without reordering, so other audit entries for the
        // folder do not change the result.
        return found.Where(actions.Contains).ToArray();
    }
}
