/*
 * Immutable record of a remote item's ids, parent, name, type, size and optional version markers.
 */
namespace PellaFen.Domain;

public sealed record RemoteMetadata(
    string Provider,
    string RemoteId,
    string? RemoteParentId,
    string Name,
    CloudItemType ItemType,
    long LogicalSize,
    string? ETag,
    string? Version,
    DateTimeOffset? ModifiedUtc
);
