/*
 * Immutable, value-compared record holding the outcome of one authorization check on a remote
 * folder.
 */
namespace PellaFen.Domain;

/// <summary>
/// Record equality compares Permissions by list reference, not contents; omitting ProviderVerified
/// sets it true.
/// </summary>
public sealed record NamespaceAuthorizationResult(
    string RemoteFolderId,
    bool Allowed,
    bool IsRestricted,
    CloudPermissionRole? EffectiveRole,
    IReadOnlyList<CloudFolderPermission> Permissions,
    string SafeReason,
    DateTimeOffset VerifiedUtc,
    bool ProviderVerified = true);
