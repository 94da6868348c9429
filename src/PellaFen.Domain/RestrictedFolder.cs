/*
 * Immutable record of a restricted folder with its permissions, where ItemId stays null and
 * InheritedPermissionsDisabled false unless an initializer sets them.
 */
namespace PellaFen.Domain;

public sealed record RestrictedFolder(
    Guid Id,
    Guid AccountId,
    string Provider,
    string RemoteId,
    string Name,
    FolderType FolderType,
    string OwnerSubjectId,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    IReadOnlyList<FolderPermission> Permissions)
{
    public Guid? ItemId { get; init; }

    public bool InheritedPermissionsDisabled { get; init; }
}
