/*
 * Describes a mock cloud provider by its byte id, its listed items, and asynchronous reads of an
 * item by remote id.
 */
using PellaFen.Domain;

namespace PellaFen.CloudFiles
{
    public interface IMockCloudProvider
    {
        byte ProviderId { get; }
        IReadOnlyList<MockCloudItem> Items { get; }
        ValueTask<Stream> OpenReadAsync(string remoteId, CancellationToken cancellationToken);
    }
}
