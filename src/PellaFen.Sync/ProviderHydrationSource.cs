/*
 * Serves byte ranges of cloud file content for placeholder hydration and records each item's
 * placeholder state. Every entry point first resolves the item through the currently connected
 * account. A read validates the range and state, authorizes it, stores the item as Hydrating, and
 * returns the provider stream wrapped with a transfer lease. The Notify methods later set
 * AvailableLocally, Conflict or CloudOnly, but leave revoked or remote-missing items as they are.
 */
using PellaFen.Application.Cloud;
using PellaFen.Application.CloudFiles;
using PellaFen.Application.Persistence;
using PellaFen.Domain;

namespace PellaFen.Sync;

public sealed class ProviderHydrationSource(
    ICloudAuthenticationService authenticationService,
    ISyncItemRepository itemRepository,
    ICloudProviderFactory providerFactory,
    IAccessAuthorizationService authorizationService,
    TimeProvider timeProvider,
    IActiveTransferRegistry? activeTransferRegistry = null) : ICloudFileHydrationSource
{
    /// <summary>
    /// When no registry is injected, this instance gets its own, so leases are tracked only within
    /// it.
    /// </summary>
    private readonly IActiveTransferRegistry _activeTransferRegistry = activeTransferRegistry ?? new ActiveTransferRegistry();

    public async ValueTask<Stream> OpenReadRangeAsync(
        CloudFileIdentity identity,
        long offset,
        long length,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        // Zero-length reads are rejected; length must be at least one byte.
        ArgumentOutOfRangeException.ThrowIfLessThan(length, 1L);
        var (accountId, item) = await AuthorizeAsync(identity, cancellationToken).ConfigureAwait(false);
        if (item.ItemType != CloudItemType.File)
            throw new InvalidOperationException("Folders cannot be hydrated as file content.");
        // Pending moves or deletes, ignored items and every revoked or remote-missing state refuse
        // hydration before any authorization or provider call.
        if (item.PlaceholderState is PlaceholderState.Ignored or PlaceholderState.MovePending or PlaceholderState.DeletePending or PlaceholderState.AccessRevoked or PlaceholderState.AccessRevokedWithUnsyncedChanges or PlaceholderState.RemoteMissing)
            throw new UnauthorizedAccessException("The local item state does not permit cloud hydration.");
        // checked turns a wrapping sum into OverflowException; with LogicalSize 1000, offset 800
        // and length 200 passes (1000), while offset 900 and length 200 throws (1100).
        if (checked(offset + length) > item.LogicalSize)
            throw new EndOfStreamException("Hydration range exceeds the known logical file size.");
        await authorizationService.EnsureItemAuthorizedAsync(item, AccessOperation.Read, cancellationToken).ConfigureAwait(false);
        // The Hydrating state is stored before the provider is contacted.
        await itemRepository.UpsertAsync(item with { PlaceholderState = PlaceholderState.Hydrating, UpdatedUtc = timeProvider.GetUtcNow() }, cancellationToken).ConfigureAwait(false);
        // The lease is started from the caller's token, and the provider read below uses
        // lease.Token, so ending the lease can cancel the transfer.
        var lease = _activeTransferRegistry.Begin(item.Id, ActiveTransferKind.Hydration, cancellationToken);
        try
        {
            var provider = providerFactory.Create(identity.Provider);
            var source = await provider.OpenReadRangeAsync(identity.RemoteId, offset, length, lease.Token).ConfigureAwait(false);
            // On success the lease is handed to the returned stream and is not disposed here.
            return new RevocableReadStream(source, lease);
        }
        catch
        {
            // Any failure in creating the provider or opening the range releases the lease before
            // the exception is rethrown.
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// offset and length are not used; completion only updates the stored state.
    /// </summary>
    public async ValueTask NotifyCompletedAsync(CloudFileIdentity identity, long offset, long length, CancellationToken cancellationToken)
    {
        var (_, item) = await AuthorizeAsync(identity, cancellationToken).ConfigureAwait(false);
        // Returning early keeps a revocation or remote-missing state that was set during the
        // transfer from being overwritten.
        if (IsRevoked(item))
            return;
        await itemRepository.UpsertAsync(item with
        {
            PlaceholderState = PlaceholderState.AvailableLocally,
            InSyncState = InSyncState.InSync,
            UpdatedUtc = timeProvider.GetUtcNow()
        }, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask NotifyFailedAsync(CloudFileIdentity identity, CancellationToken cancellationToken)
    {
        var (_, item) = await AuthorizeAsync(identity, cancellationToken).ConfigureAwait(false);
        if (IsRevoked(item))
            return;
        await itemRepository.UpsertAsync(item with { PlaceholderState = PlaceholderState.Conflict, UpdatedUtc = timeProvider.GetUtcNow() }, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask NotifyCancelledAsync(CloudFileIdentity identity, CancellationToken cancellationToken)
    {
        var (_, item) = await AuthorizeAsync(identity, cancellationToken).ConfigureAwait(false);
        if (IsRevoked(item))
            return;
        // A cancelled download returns the item to CloudOnly, so it counts as cloud-only
        // again.
        await itemRepository.UpsertAsync(item with { PlaceholderState = PlaceholderState.CloudOnly, UpdatedUtc = timeProvider.GetUtcNow() }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The account comes from the current connection rather than from the identity, so a
    /// placeholder can only be resolved against the active account and must also match the
    /// identity's provider.
    /// </summary>
    private async Task<(Guid AccountId, SyncItem Item)> AuthorizeAsync(
        CloudFileIdentity identity,
        CancellationToken cancellationToken)
    {
        var authentication = await authenticationService.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        if (!authentication.IsConnected || authentication.AccountId is null)
            throw new UnauthorizedAccessException("The placeholder cannot be hydrated because its cloud account is disconnected.");
        var item = await itemRepository.GetByRemoteIdAsync(authentication.AccountId.Value, identity.Provider, identity.RemoteId, cancellationToken).ConfigureAwait(false);
        if (item is null || item.Provider != identity.Provider)
            throw new UnauthorizedAccessException("The placeholder identity is not authorized for the active cloud account.");
        return (authentication.AccountId.Value, item);
    }

    /// <summary>
    /// This is a narrower set than the one rejected in OpenReadRangeAsync, because Ignored and
    /// pending states may still be overwritten by notifications.
    /// </summary>
    private static bool IsRevoked(SyncItem item)
        => item.PlaceholderState is PlaceholderState.AccessRevoked or PlaceholderState.AccessRevokedWithUnsyncedChanges or PlaceholderState.RemoteMissing;
}
