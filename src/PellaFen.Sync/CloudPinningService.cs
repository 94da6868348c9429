/*
 * Pins or unpins an account's files through the cloud-files platform and records each change in
 * the item store. Both public operations first load the account, its sync root and all its items
 * as one snapshot. They then walk the files one at a time and update the store only after the
 * platform call succeeds. Keeping files on the device also reads each file fully, while freeing
 * space unpins files and then hands off to the dehydration service.
 */
using PellaFen.Application.Cloud;
using PellaFen.Application.CloudFiles;
using PellaFen.Application.Persistence;
using PellaFen.Domain;

namespace PellaFen.Sync;

/// <summary>
/// Counters from one run: pinning sets FilesPinned, LogicalBytesProcessed and SkippedItems, while
/// freeing space sets FilesUnpinned itself and takes the last three counters from the dehydration
/// result.
/// </summary>
public sealed record CloudPinningResult(
    string LocalPath,
    int FilesPinned,
    int FilesUnpinned,
    int FilesDehydrated,
    long LogicalBytesProcessed,
    int SkippedItems);

public sealed class CloudPinningService : ICloudPinningService
{
    private readonly ICloudAccountRepository accountRepository;
    private readonly ISyncRootRepository rootRepository;
    private readonly ISyncItemRepository itemRepository;
    private readonly ICloudFilesPlatform cloudFilesPlatform;
    private readonly IAccessAuthorizationService authorizationService;
    private readonly ICloudDehydrationService dehydrationService;
    private readonly TimeProvider timeProvider;

    public CloudPinningService(
        ICloudAccountRepository accountRepository,
        ISyncRootRepository rootRepository,
        ISyncItemRepository itemRepository,
        ICloudFilesPlatform cloudFilesPlatform,
        IAccessAuthorizationService authorizationService,
        ICloudDehydrationService dehydrationService,
        TimeProvider timeProvider)
    {
        this.accountRepository = accountRepository;
        this.rootRepository = rootRepository;
        this.itemRepository = itemRepository;
        this.cloudFilesPlatform = cloudFilesPlatform;
        this.authorizationService = authorizationService;
        this.dehydrationService = dehydrationService;
        this.timeProvider = timeProvider;
    }

    public async Task<CloudPinningResult> AlwaysKeepOnDeviceAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var (_, root, items) = await LoadAsync(accountId, cancellationToken).ConfigureAwait(false);
        var pinned = 0;
        var skipped = 0;
        long bytes = 0;
        // Only files are taken, in case-insensitive ordinal path order, so every run visits them
        // in the same sequence; folders are neither pinned nor counted.
        foreach (var item in items.Where(static value => value.ItemType == CloudItemType.File).OrderBy(static value => value.RelativePath, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The check runs before anything changes. Only IOException or
                // UnauthorizedAccessException, from here or any later step, is caught below; any
                // other exception ends the whole run.
                await authorizationService.EnsureItemAuthorizedAsync(item, AccessOperation.Read, cancellationToken).ConfigureAwait(false);
                await cloudFilesPlatform.SetPinStateAsync(root.LocalPath, item.RelativePath, PinState.Pinned, recurse: false, cancellationToken).ConfigureAwait(false);
                await HydrateFullyAsync(Path.Combine(root.LocalPath, item.RelativePath), cancellationToken).ConfigureAwait(false);
                await itemRepository.UpsertAsync(item with
                {
                    PinState = PinState.Pinned,
                    PlaceholderState = PlaceholderState.AvailableLocally,
                    InSyncState = InSyncState.InSync,
                    UpdatedUtc = timeProvider.GetUtcNow()
                }, cancellationToken).ConfigureAwait(false);
                pinned++;
                // Sizes are summed only for files that finished every step; an overflow throws
                // OverflowException, which the filter below does not catch, so the run stops.
                bytes = checked(bytes + item.LogicalSize);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The stored record stays as it was, so a failure after the platform pin succeeded
                // leaves the file pinned on the platform while the store keeps its old state.
                skipped++;
            }
        }

        return new CloudPinningResult(root.LocalPath, pinned, 0, 0, bytes, skipped);
    }

    public async Task<CloudPinningResult> FreeUpSpaceAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var (_, root, items) = await LoadAsync(accountId, cancellationToken).ConfigureAwait(false);
        var unpinned = 0;
        // Only files whose stored state is Pinned are unpinned; the rest are left to the
        // dehydration pass.
        foreach (var item in items.Where(static value => value.ItemType == CloudItemType.File && value.PinState == PinState.Pinned))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // A failure here is dropped without being counted, and the file's stored state
                // stays Pinned; unpinned counts only files whose platform call and upsert both
                // finished.
                await cloudFilesPlatform.SetPinStateAsync(root.LocalPath, item.RelativePath, PinState.Unpinned, recurse: false, cancellationToken).ConfigureAwait(false);
                await itemRepository.UpsertAsync(item with
                {
                    PinState = PinState.Unpinned,
                    UpdatedUtc = timeProvider.GetUtcNow()
                }, cancellationToken).ConfigureAwait(false);
                unpinned++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        // This runs once, after the unpin loop; its dehydrated count, freed bytes and skips fill
        // the result, so LogicalBytesProcessed here means freed bytes.
        var dehydration = await dehydrationService.FreeUpSpaceAsync(accountId, cancellationToken).ConfigureAwait(false);
        return new CloudPinningResult(root.LocalPath, 0, unpinned, dehydration.DehydratedItems, dehydration.FreedLogicalBytes, dehydration.SkippedItems);
    }

    /// <summary>
    /// A missing account or sync root throws InvalidOperationException before any change is made.
    /// Items are listed by the account's id and provider, and the loops do not refresh that list.
    /// </summary>
    private async Task<(CloudAccount Account, SyncRoot Root, IReadOnlyList<SyncItem> Items)> LoadAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var account = await accountRepository.GetAsync(accountId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Cloud account was not found.");
        var root = await rootRepository.GetByAccountProviderAsync(account.Id, account.Provider, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Cloud sync root was not found.");
        var items = await itemRepository.ListByAccountProviderAsync(account.Id, account.Provider, cancellationToken).ConfigureAwait(false);
        return (account, root, items);
    }

    private static async Task HydrateFullyAsync(string fullPath, CancellationToken cancellationToken)
    {
        // ReadWrite and Delete sharing lets other handles keep writing to or deleting the file
        // while it is read; the 1 MiB stream buffer matches the read buffer below.
        await using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var buffer = new byte[1024 * 1024];
        // The bytes read are discarded: the loop only reads to the end of the file, and a
        // zero-byte file returns at once.
        while (await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
