/*
 * Declares a source that serves byte ranges of a cloud file during hydration and is then told
 * whether the request completed, failed or was cancelled.
 */
using PellaFen.Domain;

namespace PellaFen.Application.CloudFiles;

public interface ICloudFileHydrationSource
{
    ValueTask<Stream> OpenReadRangeAsync(
        CloudFileIdentity identity,
        long offset,
        long length,
        CancellationToken cancellationToken);

    /// <summary>
    /// A completion repeats the offset and length, so it can be matched to the range that was
    /// opened. Failure and cancellation carry only the identity.
    /// </summary>
    ValueTask NotifyCompletedAsync(
        CloudFileIdentity identity,
        long offset,
        long length,
        CancellationToken cancellationToken);

    ValueTask NotifyFailedAsync(CloudFileIdentity identity, CancellationToken cancellationToken);

    ValueTask NotifyCancelledAsync(CloudFileIdentity identity, CancellationToken cancellationToken);
}
