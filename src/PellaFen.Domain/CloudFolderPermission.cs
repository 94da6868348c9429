/*
 * Describes one permission entry on a cloud folder and that folder's inheritance policy, as plain
 * immutable records.
 */
namespace PellaFen.Domain;

public sealed record CloudFolderPermission(
    string PermissionId,
    PermissionPrincipalType PrincipalType,
    string? PrincipalId,
    string? Email,
    CloudPermissionRole Role,
    bool IsDirect,
    bool IsInherited,
    string? InheritedFrom);

/// <summary>
/// CanListChildren defaults to true when a caller omits it.
/// </summary>
public sealed record CloudFolderAccessPolicy(
    bool InheritedPermissionsDisabled,
    bool CanDisableInheritedPermissions,
    bool CanEnableInheritedPermissions,
    bool CanListChildren = true);
