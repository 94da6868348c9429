/*
 * Immutable, value-compared record describing one private folder belonging to an account.
 */
namespace PellaFen.Domain;

public sealed record PrivateFolderSummary(
    Guid Id,
    Guid AccountId,
    string Provider,
    string RemoteId,
    string Name,
    string RelativePath,
    DateTimeOffset CreatedUtc);
