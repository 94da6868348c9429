/*
 * Tests sync rules that need no host: making Windows-safe names, mapping colliding sibling names,
 * the sync decision table, transfer leases and their cancellation, a stream that ends with its
 * lease, and the file stability check. Each test builds its object directly and checks its output
 * for fixed inputs.
 */
using PellaFen.Domain;
using PellaFen.Sync;

namespace PellaFen.Tests;

public sealed class SyncRulesTests
{
    /// <summary>
    /// Forbidden characters and tabs become underscores, trailing dots and spaces are dropped, and
    /// reserved device names get an underscore before any extension. A name left empty or made only
    /// of forbidden characters falls back to the given id.
    /// </summary>
    [Theory]
    [InlineData("report.txt", "report.txt")]
    [InlineData("a<b>c:d\"e|f?g*h.txt", "a_b_c_d_e_f_g_h.txt")]
    [InlineData("tab\there", "tab_here")]
    [InlineData("trailing. . ", "trailing")]
    [InlineData("CON", "CON_")]
    [InlineData("com1.txt", "com1_.txt")]
    [InlineData("...", "fallback-id")]
    [InlineData("???", "fallback-id")]
    public void ComponentNamesAreMadeSafeForWindows(string name, string expected)
    {
        Assert.Equal(expected, WindowsCloudNameMapper.SanitizeComponent(name, "fallback-id"));
    }

    [Fact]
    public void SiblingCollisionsAreResolvedWithoutCaseTheSameWayEveryTime()
    {
        // A fixed creation time lets the collision order depend only on the hour offsets below.
        var created = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        CloudItem[] children =
        [
            Item("id-b", "Notes.txt", created.AddHours(1)),
            Item("id-a", "notes.txt", created),
            Item("id-c", "Notes (2).txt", created.AddHours(2)),
            Item("id-d", "notes?.txt", created.AddHours(3))
        ];

        // Mapping the same children in reverse order must give the same result, so the outcome
        // depends on the items, not on list order.
        var first = WindowsCloudNameMapper.MapChildren(children);
        var reversed = WindowsCloudNameMapper.MapChildren(children.Reverse());

        Assert.Equal(first.OrderBy(entry => entry.Key), reversed.OrderBy(entry => entry.Key));
        // id-a is the oldest and keeps "notes.txt". id-b clashes with it without regard to case,
        // and "(2)" is already taken by id-c, so id-b gets "Notes (3).txt". id-d becomes
        // "notes_.txt" once its "?" is replaced, and clashes with nothing.
        Assert.Equal("notes.txt", first["id-a"]);
        Assert.Equal("Notes (3).txt", first["id-b"]);
        Assert.Equal("Notes (2).txt", first["id-c"]);
        Assert.Equal("notes_.txt", first["id-d"]);
    }

    /// <summary>
    /// The columns are: local exists, remote exists, local modified, remote changed. Changes on
    /// both sides are a conflict even when the remote is missing, and with neither side present
    /// there is nothing to do.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, false, SyncDecision.NoOp)]
    [InlineData(true, true, false, true, SyncDecision.ApplyRemote)]
    [InlineData(true, true, true, false, SyncDecision.UploadLocal)]
    [InlineData(true, true, true, true, SyncDecision.CreateConflict)]
    [InlineData(true, false, true, true, SyncDecision.CreateConflict)]
    [InlineData(false, true, false, false, SyncDecision.ApplyRemote)]
    [InlineData(false, true, true, false, SyncDecision.UploadLocal)]
    [InlineData(false, false, true, true, SyncDecision.NoOp)]
    public void DecisionTable(bool local, bool remote, bool localModified, bool remoteChanged, SyncDecision expected)
    {
        Assert.Equal(expected, SyncDecisionEngine.Decide(new SyncObservation(local, remote, localModified, remoteChanged)));
    }

    [Fact]
    public void TransferRegistryCancelsLiveLeasesAndBlocksUntilAllowed()
    {
        var registry = new ActiveTransferRegistry();
        var item = Guid.NewGuid();
        using var caller = new CancellationTokenSource();
        // The hydration lease is tied to the caller's token, so cancelling the caller later
        // cancels it.
        using var hydration = registry.Begin(item, ActiveTransferKind.Hydration, caller.Token);
        using var upload = registry.TryBegin(item, SyncJobOperation.Upload);
        // With both leases live, a further Hydrate is refused by returning null instead of
        // throwing.
        Assert.Null(registry.TryBegin(item, SyncJobOperation.Hydrate));

        // Cancelling the CloudMutation kind ends the upload lease but leaves the hydration lease
        // alone.
        registry.Cancel([item], ActiveTransferKind.CloudMutation);
        Assert.True(upload!.Token.IsCancellationRequested);
        Assert.False(hydration.Token.IsCancellationRequested);

        // BlockAndCancel ends every live lease for the item and makes new Begin calls throw until
        // Allow is called.
        registry.BlockAndCancel([item]);
        Assert.True(hydration.Token.IsCancellationRequested);
        var refused = Assert.Throws<OperationCanceledException>(() => registry.Begin(item, ActiveTransferKind.Hydration, CancellationToken.None));
        Assert.Equal("Transfer cancelled.", refused.Message);

        registry.Allow([item]);
        using var allowed = registry.Begin(item, ActiveTransferKind.Hydration, caller.Token);
        // After Allow, a new lease again follows the caller's cancellation.
        caller.Cancel();
        Assert.True(allowed.Token.IsCancellationRequested);
    }

    [Fact]
    public async Task RevocableStreamEndsReadsOnceLeaseIsCancelled()
    {
        var registry = new ActiveTransferRegistry();
        var item = Guid.NewGuid();
        // The stream wraps 10 zero bytes, so the first 4-byte read succeeds while the lease is
        // live.
        await using var stream = new RevocableReadStream(new MemoryStream(new byte[10]), registry.Begin(item, ActiveTransferKind.Hydration, CancellationToken.None));
        Assert.Equal(4, await stream.ReadAsync(new byte[4]));

        registry.BlockAndCancel([item]);

        // Once the lease is cancelled, the next read throws instead of returning the remaining 6
        // bytes.
        var error = await Assert.ThrowsAsync<OperationCanceledException>(async () => await stream.ReadAsync(new byte[4]));
        Assert.Equal("Transfer cancelled.", error.Message);
    }

    [Fact]
    public async Task StabilityCheckerRejectsChangingFileAndAcceptsSteadyOne()
    {
        var path = Path.GetTempFileName();
        try
        {
            // The checker is built with a 100 ms interval and a count of 2.
            var checker = new FileStabilityChecker(TimeSpan.FromMilliseconds(100), 2);
            await File.WriteAllTextAsync(path, "steady");
            Assert.True(await checker.IsStableAsync(path, CancellationToken.None));

            using var writing = new CancellationTokenSource();
            // The writer appends every 20 ms, faster than the 100 ms interval, so the checker must
            // see the file change.
            var writer = Task.Run(async () =>
            {
                while (!writing.IsCancellationRequested)
                {
                    await File.AppendAllTextAsync(path, "more");
                    await Task.Delay(20);
                }
            });
            Assert.False(await checker.IsStableAsync(path, CancellationToken.None));
            // The writer is stopped and awaited before the finally block deletes the file it
            // writes to.
            writing.Cancel();
            await writer;
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Builds a Drive file under "root" with size 1, using the same time for both of its
    /// timestamps.
    /// </summary>
    private static CloudItem Item(string id, string name, DateTimeOffset created) =>
        new("google-drive", id, "root", name, CloudItemType.File, 1, null, null, created, created);
}
