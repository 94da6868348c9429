/*
 * Carry the input and the per-run counts for projecting an account's remote tree into a local
 * folder.
 */
namespace PellaFen.Sync;

public sealed record CloudProjectionRequest(
    Guid AccountId,
    string LocalPath,
    string RemoteRootId = "root");

public sealed record CloudProjectionResult(
    Guid SyncRootId,
    string LocalPath,
    int MetadataItems,
    int PlaceholdersApplied,
    int UnchangedItems,
    int RemovedItems,
    int PreservedLocalItems,
    int FailedItems,
    string? ChangesCursor)
{
    /// <summary>
    /// This sits outside the positional constructor, so it stays 0 unless an object initializer
    /// sets it.
    /// </summary>
    public int HiddenUnauthorizedItems { get; init; }
}
