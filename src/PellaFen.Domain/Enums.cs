/*
 * Defines the value sets the domain uses to describe cloud items, local placeholders, sync jobs,
 * conflicts and access checks, plus a bit-flag set for what a cloud provider can do.
 */
namespace PellaFen.Domain;

public enum FolderType { Personal, Shared, Restricted }
public enum CloudItemType { File, Folder }
public enum CloudChangeType { Created, Updated, Deleted, Renamed, Moved }
public enum PlaceholderState
{
    /// <summary>
    /// Members take implicit values counting up from zero in declared order, so CloudOnly is 0 and
    /// Error is 8; reordering or inserting members changes these numbers.
    /// </summary>
    CloudOnly, Hydrating, AvailableLocally, Pinned, Uploading, Downloading, NotInSync,
    Conflict, Error, AccessRevoked, AccessRevokedWithUnsyncedChanges,
    /// <summary>
    /// States the sync code tests for but never sets.
    /// </summary>
    Deleted, Ignored, MovePending, DeletePending, RemoteMissing
}
public enum PinState { Unspecified, Unpinned, Pinned }
public enum InSyncState { Unknown, InSync, NotInSync }
public enum ConflictResolution { Unresolved, KeepLocal, KeepCloud, KeepBoth }
public enum SyncConflictType { LocalAndRemoteModified, RemoteDeletedLocalModified, NameCollision, CaseCollision }
public enum SyncJobOperation
{
    Upload, UpdateRemote, DeleteRemote, RenameRemote, MoveRemote,
    CreatePlaceholder, UpdatePlaceholder, DeletePlaceholder, Hydrate, Dehydrate
}
public enum SyncJobStatus { Pending, Running, RetryScheduled, Succeeded, Failed, Cancelled }
public enum AccessOperation { Read, Write, Delete, Rename, Move, ManageAccess }
public enum CloudPermissionRole { Owner, Editor, Viewer, None }
public enum PermissionPrincipalType { User, Group, Domain, Anyone }
/// <summary>
/// Each capability is its own power of two, so values combine with bitwise OR; for example Read |
/// Write | Delete is 7, and None (0) means no capability is set.
/// </summary>
[Flags]
public enum CloudProviderCapabilities
{
    None = 0,
    Read = 1,
    Write = 2,
    Delete = 4,
    Move = 8,
    Rename = 16,
    IncrementalChanges = 32,
    RangeRead = 64,
    Permissions = 128,
    ResumableUpload = 256
}
