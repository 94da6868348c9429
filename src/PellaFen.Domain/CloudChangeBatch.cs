/*
 * Immutable record holding a list of changes, an optional next cursor and a more-pending flag.
 */
namespace PellaFen.Domain;

public sealed record CloudChangeBatch(
    IReadOnlyList<CloudChange> Changes,
    string? NextCursor,
    bool HasMore
);
