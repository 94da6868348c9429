/*
 * Frees local file data for one account. It asks the cloud files platform to dehydrate each
 * eligible placeholder and then records the item as CloudOnly. Eligibility combines the stored
 * item, the live placeholder state read from the platform, and the job queue. The counts come back
 * in a CloudDehydrationResult.
 */
using PellaFen.Application.CloudFiles;
using PellaFen.Application.Persistence;
using PellaFen.Domain;

namespace PellaFen.Sync;

/// <summary>
/// Counts of one free-up-space pass; FreedLogicalBytes adds the logical sizes of the dehydrated
/// files.
/// </summary>
public sealed record CloudDehydrationResult(
    string LocalPath,
    int DehydratedItems,
    long FreedLogicalBytes,
    int SkippedItems);

/// <summary>
/// Frees the local copies of an account's hydrated files that are unpinned and in sync; pinned,
/// modified, conflicted and uploading files keep their data.
/// </summary>
public sealed class CloudDehydrationService(
    ICloudAccountRepository accountRepository,
    ISyncRootRepository rootRepository,
    ISyncItemRepository itemRepository,
    ISyncJobRepository jobRepository,
    ICloudFilesPlatform cloudFilesPlatform,
    TimeProvider timeProvider) : ICloudDehydrationService
{
    public async Task<CloudDehydrationResult> FreeUpSpaceAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var account = await accountRepository.GetAsync(accountId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Cloud account was not found.");
        // Uses the account's oldest root for the provider; its LocalPath is the base for every
        // platform call.
        var root = await rootRepository.GetByAccountProviderAsync(account.Id, account.Provider, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Cloud sync root was not found.");
        var items = await itemRepository.ListByAccountProviderAsync(account.Id, account.Provider, cancellationToken).ConfigureAwait(false);
        var dehydrated = 0;
        var skipped = 0;
        long freed = 0;
        // Folders and items already stored as CloudOnly are passed over without being counted as
        // skipped.
        foreach (var item in items.Where(value => value.ItemType == CloudItemType.File && value.PlaceholderState != PlaceholderState.CloudOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var state = await cloudFilesPlatform.GetPlaceholderStateAsync(root.LocalPath, item.RelativePath, cancellationToken).ConfigureAwait(false);
            // Both the stored state and the live placeholder are checked, since either can show a
            // pin or unsynced data. A null live state counts as skipped. The upload-job query runs
            // only when every earlier test has passed.
            if (item.PinState == PinState.Pinned
                || item.PlaceholderState is PlaceholderState.Conflict or PlaceholderState.Uploading or PlaceholderState.NotInSync
                || state is null
                || state.PinState == PinState.Pinned
                || state.InSyncState != InSyncState.InSync
                || state.ModifiedDataSize > 0
                || await jobRepository.HasActiveUploadAsync(item.Id, cancellationToken).ConfigureAwait(false))
            {
                skipped++;
                continue;
            }

            // A file that passes the checks but has no data on disk is neither dehydrated nor
            // counted, yet it is still recorded as CloudOnly below.
            if (state.OnDiskDataSize > 0)
            {
                try
                {
                    await cloudFilesPlatform.DehydratePlaceholderAsync(root.LocalPath, item.RelativePath, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A file the platform cannot dehydrate is counted as skipped, and its stored
                    // state is left as it was.
                    skipped++;
                    continue;
                }

                dehydrated++;
                // Adds the logical size from the stored item, not the on-disk size. For example, a
                // 5000000-byte file with 1200000 bytes on disk adds 5000000.
                freed += item.LogicalSize;
            }

            // Written per file, so items handled before a cancellation stay CloudOnly.
            await itemRepository.UpsertAsync(item with
            {
                PlaceholderState = PlaceholderState.CloudOnly,
                UpdatedUtc = timeProvider.GetUtcNow()
            }, cancellationToken).ConfigureAwait(false);
        }

        return new CloudDehydrationResult(root.LocalPath, dehydrated, freed, skipped);
    }
}
