/*
 * Builds a one-time dashboard snapshot for a cloud account. It loads the account, its sync root,
 * items, job statistics, unresolved conflicts and permission warnings one after another, then
 * reduces the items to size and count totals. Runtime health and the current UTC time are added to
 * the result. Recent activity is forwarded straight to the job repository.
 */
using PellaFen.Application.Persistence;
using PellaFen.Application.SystemServices;
using PellaFen.Domain;

namespace PellaFen.Sync;

public sealed class ProductDashboardService(
    ICloudAccountRepository accountRepository,
    ISyncRootRepository rootRepository,
    ISyncItemRepository itemRepository,
    ISyncJobRepository jobRepository,
    ISyncConflictRepository conflictRepository,
    IPermissionReconciliationService permissionReconciliationService,
    IRuntimeAvailabilityService runtimeAvailability,
    TimeProvider timeProvider) : IProductDashboardService
{
    /// <summary>
    /// A null runtime service is replaced with a default instance, so reading Status later does not
    /// dereference null.
    /// </summary>
    private readonly IRuntimeAvailabilityService _runtimeAvailability = runtimeAvailability ?? new AlwaysAvailableRuntimeService();

    public async Task<ProductDashboardSnapshot> GetSnapshotAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // A missing account or a missing sync root stops the snapshot with
        // InvalidOperationException rather than returning partial figures.
        var account = await accountRepository.GetAsync(accountId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Cloud account was not found.");
        // The root is looked up by the account's own provider, so the account must be loaded
        // first.
        var root = await rootRepository.GetByAccountProviderAsync(account.Id, account.Provider, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Cloud sync root was not found.");
        var items = await itemRepository.ListByAccountProviderAsync(account.Id, account.Provider, cancellationToken).ConfigureAwait(false);
        var jobs = await jobRepository.GetStatisticsAsync(account.Id, cancellationToken).ConfigureAwait(false);
        var unresolved = await conflictRepository.ListUnresolvedAsync(account.Id, cancellationToken).ConfigureAwait(false);
        var permissionWarnings = await permissionReconciliationService.ListWarningsAsync(account.Id, cancellationToken).ConfigureAwait(false);
        // Materialised once because it feeds three figures: total size, local size and file count.
        var cloudFiles = items.Where(value => value.ItemType == CloudItemType.File).ToArray();
        // Device storage counts every file that is not CloudOnly, so Hydrating and Conflict
        // files add their full logical size.
        var localStorage = cloudFiles.Where(value => value.PlaceholderState != PlaceholderState.CloudOnly).Sum(value => value.LogicalSize);
        // Status is read once and its four flags are copied into RuntimeHealth.
        var status = _runtimeAvailability.Status;
        // Sizes and the file count use files only, while the CloudOnly and Pinned counts scan all
        // items, folders included; with 10 items of which 7 are files, the non-file figure is 10 -
        // 7 = 3.
        return new ProductDashboardSnapshot(
            account.Id,
            account.DisplayName,
            account.Email,
            root.LocalPath,
            cloudFiles.Sum(value => value.LogicalSize),
            localStorage,
            cloudFiles.Length,
            items.Count - cloudFiles.Length,
            items.Count(value => value.PlaceholderState == PlaceholderState.CloudOnly),
            items.Count(value => value.PinState == PinState.Pinned),
            jobs,
            unresolved.Count,
            permissionWarnings.Count,
            new RuntimeHealth(status.NetworkAvailable, status.Suspended, status.UserPaused, status.IsReady),
            timeProvider.GetUtcNow());
    }

    /// <summary>
    /// maximumCount is passed to the repository unchanged, with no range check here.
    /// </summary>
    public Task<IReadOnlyList<SyncJob>> ListRecentActivityAsync(Guid accountId, int maximumCount, CancellationToken cancellationToken)
        => jobRepository.ListRecentAsync(accountId, maximumCount, cancellationToken);
}
