/*
 * Adapts two backends to IPlaceholderHydrationSource, which addresses content by the provider byte
 * and remote id stored in a placeholder. ApplicationHydrationSource turns that pair into a
 * CloudFileIdentity and forwards every call. MockHydrationSource serves data from an
 * IMockCloudProvider and completes the completion, failure and cancellation notices at once.
 */
using PellaFen.Application.CloudFiles;
using PellaFen.Domain;

namespace PellaFen.CloudFiles;

/// <summary>
/// Holds no state beyond the wrapped source, and each call maps the identity afresh.
/// </summary>
internal sealed class ApplicationHydrationSource : IPlaceholderHydrationSource
{
    private readonly ICloudFileHydrationSource _source;

    public ApplicationHydrationSource(ICloudFileHydrationSource source)
    {
        _source = source;
    }

    public ValueTask<Stream> OpenReadRangeAsync(
        byte providerId,
        string remoteId,
        long offset,
        long length,
        CancellationToken cancellationToken) =>
        _source.OpenReadRangeAsync(
            Map(providerId, remoteId),
            offset,
            length,
            cancellationToken);

    public ValueTask NotifyCompletedAsync(
        byte providerId,
        string remoteId,
        long offset,
        long length,
        CancellationToken cancellationToken) =>
        _source.NotifyCompletedAsync(
            Map(providerId, remoteId),
            offset,
            length,
            cancellationToken);

    public ValueTask NotifyFailedAsync(
        byte providerId,
        string remoteId,
        CancellationToken cancellationToken) =>
        _source.NotifyFailedAsync(Map(providerId, remoteId), cancellationToken);

    public ValueTask NotifyCancelledAsync(
        byte providerId,
        string remoteId,
        CancellationToken cancellationToken) =>
        _source.NotifyCancelledAsync(Map(providerId, remoteId), cancellationToken);

    /// <summary>
    /// Only provider byte 1 is mapped, to a fixed provider name, and any other byte throws
    /// UnauthorizedAccessException, so an unknown placeholder is refused instead of routed.
    /// </summary>
    private static CloudFileIdentity Map(byte providerId, string remoteId) =>
        providerId switch
        {
            1 => CloudFileIdentity.Create("google-drive", remoteId),
            _ => throw new UnauthorizedAccessException(
                $"Placeholder provider identity '{providerId}' is not registered."),
        };
}

internal sealed class MockHydrationSource : IPlaceholderHydrationSource
{
    private readonly IMockCloudProvider _provider;

    public MockHydrationSource(IMockCloudProvider provider)
    {
        _provider = provider;
    }

    public async ValueTask<Stream> OpenReadRangeAsync(
        byte providerId,
        string remoteId,
        long offset,
        long length,
        CancellationToken cancellationToken)
    {
        // Rejects a placeholder that carries another provider byte before any stream is opened.
        if (providerId != _provider.ProviderId)
        {
            throw new UnauthorizedAccessException("Placeholder belongs to a different mock provider.");
        }

        var stream = await _provider.OpenReadAsync(remoteId, cancellationToken)
            .ConfigureAwait(false);
        // The stream is disposed before throwing so it is not left open, since the range start can
        // only be set by moving Position.
        if (!stream.CanSeek)
        {
            await stream.DisposeAsync().ConfigureAwait(false);
            throw new NotSupportedException("The mock hydration stream must support seeking.");
        }

        // Only the start is applied here and length is not enforced, so the consumer decides how
        // many bytes to read.
        stream.Position = offset;
        return stream;
    }

    /// <summary>
    /// The mock has nothing to record, so its notifications complete immediately.
    /// </summary>
    public ValueTask NotifyCompletedAsync(
        byte providerId,
        string remoteId,
        long offset,
        long length,
        CancellationToken cancellationToken) =>
        ValueTask.CompletedTask;

    public ValueTask NotifyFailedAsync(
        byte providerId,
        string remoteId,
        CancellationToken cancellationToken) =>
        ValueTask.CompletedTask;

    public ValueTask NotifyCancelledAsync(
        byte providerId,
        string remoteId,
        CancellationToken cancellationToken) =>
        ValueTask.CompletedTask;
}
