/*
 * Immutable, value-compared record reporting a restricted folder's detection and preserved item
 * count.
 */
namespace PellaFen.Domain;

public sealed record AccessRevocationWarning(
    Guid AccountId,
    Guid RestrictedFolderId,
    string RelativePath,
    int UnsyncedItemsPreserved,
    DateTimeOffset DetectedUtc);
