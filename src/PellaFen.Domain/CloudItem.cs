/*
 * Immutable snapshot of one remote item's metadata; parent id, ETag, version and timestamps may be
 * null.
 */
namespace PellaFen.Domain;

public sealed record CloudItem(
    string Provider,
    string RemoteId,
    string? RemoteParentId,
    string Name,
    CloudItemType ItemType,
    long LogicalSize,
    string? ETag,
    string? Version,
    DateTimeOffset? CreatedUtc,
    DateTimeOffset? ModifiedUtc);
