/*
 * Immutable record of an authorized account's identity, email and optional access-token expiry.
 */
namespace PellaFen.GoogleDrive.Authentication;

public sealed record GoogleOAuthGrant(
    string SubjectId,
    string DisplayName,
    string Email,
    DateTimeOffset? AccessTokenExpiresUtc);
