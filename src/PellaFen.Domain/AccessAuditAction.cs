namespace PellaFen.Domain;

/// <summary>
/// The audit log stores members as integers and no explicit values are assigned, so a new member
/// goes at the end; inserting one mid-list would shift the values of all later members.
/// </summary>
public enum AccessAuditAction
{
    ResolvePrincipal,
    ListFolders,
    ListFiles,
    SearchFolders,
    SearchFiles,
    ListSharedRoot,
    ListFolderPermissions,
    ListDrivePermissions,
    CreatePrivateFolder,
    GrantFolderAccess,
    UpdateFolderAccess,
    RevokeFolderAccess,
    UpsertRole,
    Granted, Revoked, RoleChanged, FetchAllowed, FetchDenied, UploadAllowed, UploadDenied,
    RestrictedFolderCreated, NamespaceAllowed, NamespaceDenied, AccessRevokedDetected,
    ExternalRoleChanged, RevokedLocalChangesPreserved,
    PermissionChecked, PermissionCheckFailed
}
