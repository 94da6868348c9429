/*
 * Defines how placeholder hydration reads a byte range of a remote item and reports the outcome:
 * the range completed, the transfer failed, or it was cancelled. Each call names the item by
 * provider id and remote id.
 */
namespace PellaFen.CloudFiles
{
    internal interface IPlaceholderHydrationSource
    {
        /// <summary>
        /// Offset is where the range starts and length is how many bytes it covers.
        /// </summary>
        ValueTask<Stream> OpenReadRangeAsync(byte providerId, string remoteId, long offset, long length, CancellationToken cancellationToken);
        ValueTask NotifyCompletedAsync(byte providerId, string remoteId, long offset, long length, CancellationToken cancellationToken);
        ValueTask NotifyFailedAsync(byte providerId, string remoteId, CancellationToken cancellationToken);
        ValueTask NotifyCancelledAsync(byte providerId, string remoteId, CancellationToken cancellationToken);
    }
}
