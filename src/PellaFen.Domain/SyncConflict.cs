/*
 * Immutable record of one sync conflict that pairs a local path with a remote id, holding its
 * type, resolution and optional resolution time.
 */
namespace PellaFen.Domain;

public sealed record SyncConflict(
    Guid Id,
    Guid ItemId,
    SyncConflictType ConflictType,
    ConflictResolution Resolution,
    string LocalPath,
    string RemoteId,
    DateTimeOffset DetectedUtc,
    DateTimeOffset? ResolvedUtc);
