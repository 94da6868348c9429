/*
 * Immutable record linking a local path to an optional remote root for one account and provider.
 */
namespace PellaFen.Domain;

public sealed record SyncRoot(
    Guid Id,
    Guid AccountId,
    string Provider,
    string LocalPath,
    string? RemoteRootId,
    bool IsEnabled,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc
);
