/*
 * Immutable cloud account record holding provider, subject id, contact details, active flag and
 * timestamps.
 */
namespace PellaFen.Domain;

public sealed record CloudAccount(
    Guid Id,
    string Provider,
    string SubjectId,
    string DisplayName,
    string Email,
    bool IsActive,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc);
