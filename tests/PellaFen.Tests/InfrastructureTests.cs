/*
 * Tests the program's local storage and diagnostics through a real ProgramHost: the SQLite
 * database and its migrations, settings kept across restarts, the sync job queue, path-based
 * subtree operations on sync items, restricted folder lookup, cached folder permissions, and crash
 * reports and log files that must not contain certain sensitive text. Every test starts its own
 * host over a temporary directory. The helpers at the end seed an account, items and restricted
 * folders straight through the repositories, all stamped with one fixed instant, so the queue's
 * time comparisons give the same result on every run.
 */
using PellaFen.Application.Persistence;
using PellaFen.Application.SystemServices;
using PellaFen.Domain;

namespace PellaFen.Tests;

public sealed class InfrastructureTests
{
    /// <summary>
    /// One fixed instant serves as the clock for every seeded row and queue call, so due-time
    /// checks such as Now.AddMinutes(5) compare exactly.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task HostStartMigratesDatabaseToLatestVersion()
    {
        await using var host = await ProgramHost.StartAsync();

        var status = await host.Get<IFoundationStatusService>().GetStatusAsync(CancellationToken.None);

        Assert.True(status.DatabaseReady);
        // The expected version matches the migration number the log test looks for, so both change
        // together when a migration is added.
        Assert.Equal(4, status.DatabaseSchemaVersion);
        Assert.True(File.Exists(status.DatabasePath));
    }

    [Fact]
    public async Task SettingsAndPreferencesSurviveRestart()
    {
        // The test owns this folder because both hosts must share it; passing it to StartAsync
        // keeps ProgramHost from deleting it on dispose.
        var directory = Directory.CreateTempSubdirectory("pellafen-").FullName;
        try
        {
            await using (var first = await ProgramHost.StartAsync(directory))
            {
                // Defaults on a fresh database are (true, true); the save below changes only the
                // first flag.
                Assert.Equal(new ApplicationPreferences(true, true), await first.Get<IApplicationPreferencesService>().LoadAsync(CancellationToken.None));
                await first.Get<ISettingsRepository>().SetAsync("answer", "42", CancellationToken.None);
                await first.Get<IApplicationPreferencesService>().SaveAsync(new ApplicationPreferences(false, true), CancellationToken.None);
            }

            // The first host is fully disposed before this one starts, so the second reads only
            // what reached the database file.
            await using var second = await ProgramHost.StartAsync(directory);
            Assert.Equal("42", await second.Get<ISettingsRepository>().GetAsync("answer", CancellationToken.None));
            // A key that was never set reads as null.
            Assert.Null(await second.Get<ISettingsRepository>().GetAsync("missing", CancellationToken.None));
            Assert.Equal(new ApplicationPreferences(false, true), await second.Get<IApplicationPreferencesService>().LoadAsync(CancellationToken.None));
        }
        finally
        {
            // Pooled SQLite connections can keep the database file open and block deleting the
            // folder, so the pools are cleared first.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public async Task JobQueueClaimsRetriesRecoversAndCounts()
    {
        // The queue is driven by hand here, so the worker that would run it is left out.
        await using var host = await ProgramHost.StartAsync(replace: services =>
            services.RemoveAll(descriptor => descriptor.ImplementationType == typeof(PellaFen.Sync.LocalToCloudWorker)));
        var account = await AddAccountAsync(host);
        var item = await AddItemAsync(host, account, "a.txt");
        var jobs = host.Get<ISyncJobRepository>();

        // EnqueueIfNotActiveAsync accepts the first Upload for an item and refuses a second while
        // the first is active, and HasActiveUploadAsync reports the active one.
        var upload = SyncJob.Create(SyncJobOperation.Upload, item.Id, account, null, Now);
        Assert.True(await jobs.EnqueueIfNotActiveAsync(upload, CancellationToken.None));
        Assert.False(await jobs.EnqueueIfNotActiveAsync(SyncJob.Create(SyncJobOperation.Upload, item.Id, account, null, Now), CancellationToken.None));
        Assert.True(await jobs.HasActiveUploadAsync(item.Id, CancellationToken.None));

        // Four concurrent claims race on one job and exactly one may succeed, so
        // TryMarkRunningAsync must change state atomically.
        var claims = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => jobs.TryMarkRunningAsync(upload.Id, Now, CancellationToken.None)));
        Assert.Single(claims, claimed => claimed);

        // With a due time five minutes on, the job is not recoverable at Now but is at exactly the
        // due time, so the due time counts as reached when equal.
        await jobs.ScheduleRetryAsync(upload.Id, 1, Now.AddMinutes(5), "Temporary failure.", Now, CancellationToken.None);
        Assert.Empty(await jobs.GetRecoverableAsync(10, Now, CancellationToken.None));
        Assert.Equal(upload.Id, Assert.Single(await jobs.GetRecoverableAsync(10, Now.AddMinutes(5), CancellationToken.None)).Id);

        // The job is claimed again and then treated as interrupted: RecoverInterruptedAsync
        // reports one job and leaves it RetryScheduled with AttemptCount 2.
        Assert.True(await jobs.TryMarkRunningAsync(upload.Id, Now.AddMinutes(5), CancellationToken.None));
        Assert.Equal(1, await jobs.RecoverInterruptedAsync(Now.AddMinutes(6), CancellationToken.None));
        var recovered = Assert.Single(await jobs.GetRecoverableAsync(10, Now.AddMinutes(6), CancellationToken.None));
        Assert.Equal((SyncJobStatus.RetryScheduled, 2), (recovered.Status, recovered.AttemptCount));

        // A DeleteRemote job for the same item is enqueued without the active check and run to
        // success.
        var delete = SyncJob.Create(SyncJobOperation.DeleteRemote, item.Id, account, null, Now);
        await jobs.EnqueueAsync(delete, CancellationToken.None);
        Assert.True(await jobs.TryMarkRunningAsync(delete.Id, Now, CancellationToken.None));
        await jobs.MarkSucceededAsync(delete.Id, Now, CancellationToken.None);

        // With one retry-scheduled upload and one succeeded delete the statistics must equal (0,
        // 0, 1, 1, 0, 0), positions following the SyncJobStatistics constructor.
        Assert.Equal(new SyncJobStatistics(0, 0, 1, 1, 0, 0), await jobs.GetStatisticsAsync(account, CancellationToken.None));
    }

    [Fact]
    public async Task SubtreeMoveAndDeleteTouchOnlyThatSubtree()
    {
        await using var host = await ProgramHost.StartAsync();
        var account = await AddAccountAsync(host);
        var items = host.Get<ISyncItemRepository>();
        // The folder name contains _ and %, the SQL LIKE wildcards, so a prefix match built from
        // it unescaped would also match "ab%x" and "a_%x"; both of those must stay untouched.
        var folder = "a_%";
        var child = await AddItemAsync(host, account, Path.Combine(folder, "child.txt"));
        await AddItemAsync(host, account, folder);
        var lookalike = await AddItemAsync(host, account, "ab%x");
        // Shares the folder's characters as a prefix but is not inside it, since the next
        // character is not a path separator.
        var prefixSibling = await AddItemAsync(host, account, folder + "x");

        // The source is given as "A_%" in different case and the child still moves, so subtree
        // matching here ignores case.
        await items.MoveSubtreeAsync(account, "A_%", "moved", Now, CancellationToken.None);

        Assert.Equal(Path.Combine("moved", "child.txt"), (await items.GetAsync(child.Id, CancellationToken.None))!.RelativePath);
        Assert.Equal("ab%x", (await items.GetAsync(lookalike.Id, CancellationToken.None))!.RelativePath);
        // Looking up "A_%X" finds the unchanged sibling "a_%x", again ignoring case.
        Assert.Equal(prefixSibling.Id, (await items.GetByRelativePathAsync(account, "A_%X", CancellationToken.None))!.Id);

        // Afterwards only the two items outside the original folder remain, so the folder's own
        // row also moved to "moved" and is removed with its child.
        await items.DeleteSubtreeAsync(account, "moved", CancellationToken.None);

        var left = await items.ListByAccountProviderAsync(account, "google-drive", CancellationToken.None);
        Assert.Equal(["a_%x", "ab%x"], left.Select(item => item.RelativePath).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task NearestRestrictedFolderCoversPathAndItsDescendantsOnly()
    {
        await using var host = await ProgramHost.StartAsync();
        var account = await AddAccountAsync(host);
        var restricted = host.Get<IRestrictedFolderRepository>();
        // Restricted folders at "Team" and, nested inside it, "Team/Secret".
        var outer = await AddRestrictedAsync(host, account, await AddItemAsync(host, account, "Team"));
        var inner = await AddRestrictedAsync(host, account, await AddItemAsync(host, account, Path.Combine("Team", "Secret")));

        // The deepest enclosing restricted folder wins, and matching ignores case:
        // "team/secret/x.txt" maps to the inner one.
        Assert.Equal(inner.Id, (await restricted.FindNearestForPathAsync(account, "google-drive", Path.Combine("team", "secret", "x.txt"), CancellationToken.None))!.Id);
        // "Team/SecretPlans" is not under "Team/Secret" because matching goes by whole path
        // segments, so it falls back to the outer folder.
        Assert.Equal(outer.Id, (await restricted.FindNearestForPathAsync(account, "google-drive", Path.Combine("Team", "SecretPlans"), CancellationToken.None))!.Id);
        // "Teams" only shares a text prefix with "Team", so no folder covers it.
        Assert.Null(await restricted.FindNearestForPathAsync(account, "google-drive", "Teams", CancellationToken.None));
    }

    [Fact]
    public async Task FolderAccessIsReplacedListedAndInvalidated()
    {
        await using var host = await ProgramHost.StartAsync();
        var account = await AddAccountAsync(host);
        var folder = await AddRestrictedAsync(host, account, await AddItemAsync(host, account, "Team"));
        var access = host.Get<IFolderAccessRepository>();

        // ReplaceAsync swaps the whole set: after the second call p0 is gone and only p1, p2 and
        // p3 remain.
        await access.ReplaceAsync(folder.Id, folder.RemoteId, [Permission("old@example.com", "p0")], Now, CancellationToken.None);
        await access.ReplaceAsync(
            folder.Id,
            folder.RemoteId,
            [
                Permission("owner@example.com", "p1"),
                Permission(null, "p2") with { PrincipalType = PermissionPrincipalType.Domain },
                Permission(null, "p3") with { PrincipalType = PermissionPrincipalType.Anyone }
            ],
            Now,
            CancellationToken.None);

        var listed = await access.ListAsync(folder.Id, CancellationToken.None);
        Assert.Equal(["p1", "p2", "p3"], listed.Select(permission => permission.ProviderPermissionId).Order());
        // Every replaced row carries the verification time passed in.
        Assert.All(listed, permission => Assert.Equal(Now, permission.VerifiedUtc));

        // InvalidateAsync keeps all three rows but moves their VerifiedUtc to more than five
        // minutes before Now.
        await access.InvalidateAsync(folder.Id, CancellationToken.None);
        var stale = await access.ListAsync(folder.Id, CancellationToken.None);
        Assert.Equal(3, stale.Count);
        Assert.All(stale, permission => Assert.True(permission.VerifiedUtc < Now - TimeSpan.FromMinutes(5)));
    }

    [Fact]
    public async Task CrashReportIsWrittenWithoutSecrets()
    {
        await using var host = await ProgramHost.StartAsync();
        var paths = host.Get<IAppDataPaths>();

        // The message carries a refresh token value, a bearer value and an email address; the
        // report must keep the exception type but none of those three.
        var report = await host.Get<ICrashReporter>().ReportAsync(
            new InvalidOperationException("refresh_token=1//abc.def failed for someone@example.com with Bearer ya29.secret"),
            "Test",
            CancellationToken.None);

        // ReportAsync returns a file name relative to LogsDirectory.
        var text = await File.ReadAllTextAsync(Path.Combine(paths.LogsDirectory, report));
        Assert.Contains("InvalidOperationException", text);
        Assert.DoesNotContain("1//abc.def", text);
        Assert.DoesNotContain("someone@example.com", text);
        Assert.DoesNotContain("ya29.secret", text);
    }

    [Fact]
    public async Task LogFileIsWrittenUnderLogsDirectory()
    {
        string logs;
        await using (var host = await ProgramHost.StartAsync())
        {
            logs = host.Get<IAppDataPaths>().LogsDirectory;
            var logger = host.Get<Microsoft.Extensions.Logging.ILoggerFactory>().CreateLogger("Test");
            // The AccessToken property carries a sensitive value while the Name property's value
            // "plain" must still appear in the output.
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(logger, "Token {AccessToken} for {Name}", "ya29.secret", "plain");
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(logger, new InvalidOperationException("refresh_token=1//abc.def for someone@example.com"), "Failed");
            // The host is stopped before reading so logging has shut down and written its output;
            // the later dispose skips a second stop through the _stopped flag.
            await host.StopAsync();
            // Logging may produce several files matching pellafen-*.log, so all of them are read
            // and joined.
            var text = string.Concat(Directory.GetFiles(logs, "pellafen-*.log").Select(File.ReadAllText));
            // The migration message shows startup logging goes to the same files.
            Assert.Contains("Applied database migration 4", text);
            Assert.Contains("plain", text);
            Assert.Contains("InvalidOperationException", text);
            Assert.DoesNotContain("ya29.secret", text);
            Assert.DoesNotContain("1//abc.def", text);
            Assert.DoesNotContain("someone@example.com", text);
        }
    }

    /// <summary>
    /// Internal so other test classes can seed an account; each call inserts a new active
    /// google-drive account with subject "subject-1" under a fresh Id.
    /// </summary>
    internal static async Task<Guid> AddAccountAsync(ProgramHost host)
    {
        var account = new CloudAccount(Guid.NewGuid(), "google-drive", "subject-1", "Owner", "owner@example.com", true, Now, Now);
        await host.Get<ICloudAccountRepository>().UpsertAsync(account, CancellationToken.None);
        return account.Id;
    }

    /// <summary>
    /// Seeds a cloud-only, in-sync file item of size 1 with a random remote id, named after the
    /// last path segment; folder paths such as "Team" are seeded this way too.
    /// </summary>
    private static async Task<SyncItem> AddItemAsync(ProgramHost host, Guid account, string relativePath)
    {
        var item = new SyncItem(
            Guid.NewGuid(), account, "google-drive", "remote-" + Guid.NewGuid().ToString("N"), null, relativePath,
            Path.GetFileName(relativePath), CloudItemType.File, 1, null, null, null, null,
            PlaceholderState.CloudOnly, PinState.Unspecified, InSyncState.InSync, Now, Now);
        await host.Get<ISyncItemRepository>().UpsertAsync(item, CancellationToken.None);
        return item;
    }

    /// <summary>
    /// Wraps an item as a restricted folder with the same remote id and name, linked back to the
    /// item through ItemId.
    /// </summary>
    private static async Task<RestrictedFolder> AddRestrictedAsync(ProgramHost host, Guid account, SyncItem item)
    {
        var folder = new RestrictedFolder(Guid.NewGuid(), account, "google-drive", item.RemoteId, item.Name, FolderType.Restricted, "subject-1", Now, Now, [])
        {
            ItemId = item.Id
        };
        await host.Get<IRestrictedFolderRepository>().UpsertAsync(folder, CancellationToken.None);
        return folder;
    }

    /// <summary>
    /// Builds an Editor permission verified at Now with a fresh Id; callers change PrincipalType
    /// with a with-expression.
    /// </summary>
    private static FolderPermission Permission(string? email, string permissionId) =>
        new(email, CloudPermissionRole.Editor, permissionId, Now) { Id = Guid.NewGuid() };
}
