/*
 * Serves two fixed in-memory cloud objects, a small text file and a generated large file of
 * configurable positive size, so hydration can run without a real service. The constructor builds
 * the item list once, and OpenReadAsync hands out a fresh stream per call, so each reader keeps
 * its own position.
 */
using System.Text;

namespace PellaFen.CloudFiles;

public sealed class InMemoryMockCloudProvider : IMockCloudProvider
{
    public const byte MockProviderId = 1;
    public const string HelloRemoteId = "mock/hello-v1";
    public const string LargeRemoteId = "mock/large-v1";
    public const string HelloContents = "Hello from PellaFen CfAPI technical spike!\r\n";
    public const long DefaultLargeFileSize = 64L * 1024 * 1024;

    private readonly byte[] _helloContents;
    private readonly long _largeFileSize;

    public InMemoryMockCloudProvider(long largeFileSize = DefaultLargeFileSize)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(largeFileSize);
        _helloContents = Encoding.UTF8.GetBytes(HelloContents);
        _largeFileSize = largeFileSize;

        var timestamp = new DateTime(2026, 8, 24, 0, 0, 0, DateTimeKind.Utc);
        Items =
        [
            new(HelloRemoteId, "Hello.txt", _helloContents.LongLength, timestamp, timestamp),
            new(LargeRemoteId, "Large.bin", _largeFileSize, timestamp, timestamp),
        ];
    }

    public byte ProviderId => MockProviderId;

    public IReadOnlyList<MockCloudItem> Items { get; }

    public ValueTask<Stream> OpenReadAsync(string remoteId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The hello stream is read-only over the shared byte array, and an unknown id throws
        // FileNotFoundException.
        Stream stream = remoteId switch
        {
            HelloRemoteId => new MemoryStream(_helloContents, writable: false),
            LargeRemoteId => new PatternStream(_largeFileSize),
            _ => throw new FileNotFoundException("Mock cloud object was not found.", remoteId),
        };
        return ValueTask.FromResult(stream);
    }
}
