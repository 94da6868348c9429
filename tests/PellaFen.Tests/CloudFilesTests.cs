/*
 * Checks the Cloud Files pieces on their own, without a sync root. The placeholder identity must
 * survive serialization and refuse damaged bytes. The hydration pump must forward a range in
 * buffer-sized chunks, each tagged with its absolute offset, and must fail when the source ends
 * early. The application adapter must turn a provider number into a named cloud identity, and the
 * mock source must serve bytes from the requested offset. RecordingSource stands in for the
 * program's hydration source so the adapter test can see which identity was asked for.
 */
using System.Text;
using PellaFen.Application.CloudFiles;
using PellaFen.CloudFiles;
using PellaFen.Domain;

namespace PellaFen.Tests;

public sealed class CloudFilesTests
{
    [Fact]
    public void PlaceholderIdentityRoundTripsAndRefusesBadData()
    {
        // The remote id has a non-ASCII character, so the round trip covers more than plain ASCII
        // text.
        var identity = new PlaceholderIdentity(1, "folder/ä-file");
        Assert.Equal(identity, PlaceholderIdentity.Deserialize(identity.Serialize()));

        // With one-byte characters the limit falls exactly between 2048 and 2049: 2049 is refused
        // when serializing, and 2048 still comes back whole from Deserialize.
        Assert.Throws<ArgumentOutOfRangeException>(() => new PlaceholderIdentity(1, new string('x', 2049)).Serialize());
        Assert.Equal(2048, PlaceholderIdentity.Deserialize(new PlaceholderIdentity(1, new string('x', 2048)).Serialize()).RemoteId.Length);

        byte[] data = identity.Serialize();
        // A three-byte prefix and a copy one byte short must both be rejected as malformed.
        Assert.Throws<FormatException>(() => PlaceholderIdentity.Deserialize(data.AsSpan(0, 3)));
        Assert.Throws<FormatException>(() => PlaceholderIdentity.Deserialize(data.AsSpan(0, data.Length - 1)));
        // This changes the serialized bytes in place, so the last assertion sees a buffer whose
        // first byte is 2 and expects it to be refused.
        data[0] = 2;
        Assert.Throws<FormatException>(() => PlaceholderIdentity.Deserialize(data));
    }

    [Fact]
    public async Task PumpTransfersRangeInChunksAtTheirOffsets()
    {
        // Each byte is its index modulo 256, so a chunk placed at the wrong offset would not match
        // content[1000..].
        byte[] content = Enumerable.Range(0, 10_000).Select(value => (byte)value).ToArray();
        var received = new List<(long Offset, byte[] Data)>();

        // The stream starts at byte 1000 of the content and is passed as offset 1000 with length
        // 9000, so chunk offsets are absolute: 1000, 1000+4096=5096 and 5096+4096=9192, the last
        // holding the remaining 9000-8192=808 bytes and ending at 10000.
        await HydrationStreamPump.TransferAsync(
            new MemoryStream(content, 1000, 9000),
            1000,
            9000,
            (data, offset, _) =>
            {
                received.Add((offset, data.ToArray()));
                return ValueTask.CompletedTask;
            },
            CancellationToken.None,
            bufferSize: 4096);

        Assert.Equal([1000L, 5096L, 9192L], received.Select(chunk => chunk.Offset));
        Assert.Equal(content[1000..], received.SelectMany(chunk => chunk.Data));
    }

    [Fact]
    public async Task PumpFailsWhenSourceEndsEarly()
    {
        // The source has 100 bytes but 200 are requested, so the pump must throw rather than
        // report a short transfer as complete.
        await Assert.ThrowsAsync<EndOfStreamException>(() => HydrationStreamPump.TransferAsync(
            new MemoryStream(new byte[100]),
            0,
            200,
            (_, _, _) => ValueTask.CompletedTask,
            CancellationToken.None));
    }

    [Fact]
    public async Task ApplicationSourceMapsProviderOneToGoogleDriveAndRefusesOthers()
    {
        var recorder = new RecordingSource();
        var adapter = new ApplicationHydrationSource(recorder);

        // The returned stream is disposed at once; only the identity the recorder was asked for
        // matters here.
        await using (await adapter.OpenReadRangeAsync(1, "remote-1", 5, 10, CancellationToken.None))
        {
        }

        Assert.Equal(CloudFileIdentity.Create("google-drive", "remote-1"), recorder.Opened);
        // Assert.Throws, not ThrowsAsync, so provider 2 must be refused when the call is made,
        // before any stream or task is handed back.
        Assert.Throws<UnauthorizedAccessException>(() => adapter.OpenReadRangeAsync(2, "remote-1", 0, 1, CancellationToken.None));
    }

    [Fact]
    public async Task MockSourceServesFromRequestedOffset()
    {
        var source = new MockHydrationSource(new InMemoryMockCloudProvider());

        // Four bytes read from offset 6 must spell "from", which holds only if the stream begins
        // at the requested offset and not at the start of the item.
        await using Stream stream = await source.OpenReadRangeAsync(1, InMemoryMockCloudProvider.HelloRemoteId, 6, 4, CancellationToken.None);
        byte[] buffer = new byte[4];
        await stream.ReadExactlyAsync(buffer);

        Assert.Equal("from", Encoding.UTF8.GetString(buffer));
    }

    /// <summary>
    /// Records the identity the adapter opens and gives back an empty stream; all the notifications
    /// do nothing.
    /// </summary>
    private sealed class RecordingSource : ICloudFileHydrationSource
    {
        public CloudFileIdentity? Opened { get; private set; }

        public ValueTask<Stream> OpenReadRangeAsync(CloudFileIdentity identity, long offset, long length, CancellationToken cancellationToken)
        {
            Opened = identity;
            return ValueTask.FromResult<Stream>(new MemoryStream());
        }

        public ValueTask NotifyCompletedAsync(CloudFileIdentity identity, long offset, long length, CancellationToken cancellationToken) => ValueTask.CompletedTask;

        public ValueTask NotifyFailedAsync(CloudFileIdentity identity, CancellationToken cancellationToken) => ValueTask.CompletedTask;

        public ValueTask NotifyCancelledAsync(CloudFileIdentity identity, CancellationToken cancellationToken) => ValueTask.CompletedTask;
    }
}
