/*
 * Immutable records pair the stored metadata of a synced cloud item with queued sync work, and
 * SyncJob.Create starts every new job in its initial state.
 */
namespace PellaFen.Domain;

public sealed record SyncItem(
    Guid Id,
    Guid AccountId,
    string Provider,
    string RemoteId,
    string? RemoteParentId,
    string RelativePath,
    string Name,
    CloudItemType ItemType,
    long LogicalSize,
    string? RemoteETag,
    string? RemoteVersion,
    DateTimeOffset? RemoteModifiedUtc,
    DateTimeOffset? LocalModifiedUtc,
    PlaceholderState PlaceholderState,
    PinState PinState,
    InSyncState InSyncState,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc);

/// <summary>
/// ItemId and AccountId are both nullable, so a job may target an item, an account, both or
/// neither.
/// </summary>
public sealed record SyncJob(
    Guid Id,
    Guid? ItemId,
    Guid? AccountId,
    SyncJobOperation Operation,
    SyncJobStatus Status,
    string? PayloadJson,
    int AttemptCount,
    DateTimeOffset? NextAttemptUtc,
    string? LastError,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc)
{
    /// <summary>
    /// Gives a fresh random Id, Pending status, zero attempts, no next-attempt time or error, and
    /// sets both timestamps to the caller's utcNow.
    /// </summary>
    public static SyncJob Create(SyncJobOperation operation, Guid? itemId, Guid? accountId, string? payloadJson, DateTimeOffset utcNow) =>
        new(
            Guid.NewGuid(),
            itemId,
            accountId,
            operation,
            SyncJobStatus.Pending,
            payloadJson,
            0,
            null,
            null,
            utcNow,
            utcNow);
}
