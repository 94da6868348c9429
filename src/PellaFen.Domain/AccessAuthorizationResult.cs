/*
 * Immutable outcome of an access check: allowed flag, effective role, reason and verification
 * time.
 */
namespace PellaFen.Domain;

public sealed record AccessAuthorizationResult(
    bool Allowed,
    CloudPermissionRole? EffectiveRole,
    string SafeReason,
    DateTimeOffset VerifiedUtc);
