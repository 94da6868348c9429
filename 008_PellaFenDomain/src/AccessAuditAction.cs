namespace PellaFen.Domain;

/// <summary>
/// Members are stored by name only, so no explicit numeric values are assigned; inserting a member
/// mid-list shifts the values of all later members if they are persisted as integers.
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
