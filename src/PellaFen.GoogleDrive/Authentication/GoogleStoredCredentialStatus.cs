/*
 * Record of whether a stored credential exists, can refresh, and its expiry.
 */
namespace PellaFen.GoogleDrive.Authentication;

public sealed record GoogleStoredCredentialStatus(
    bool Exists,
    bool CanRefresh,
    DateTimeOffset? AccessTokenExpiresUtc);
