/*
 * Immutable record of one local placeholder's item id, path, size, placeholder, pin and sync
 * states, and optional last hydration time.
 */
namespace PellaFen.Domain;

public sealed record LocalPlaceholder(
    Guid ItemId,
    string FullPath,
    long LogicalSize,
    PlaceholderState State,
    PinState PinState,
    InSyncState InSyncState,
    DateTimeOffset? LastHydratedUtc);
