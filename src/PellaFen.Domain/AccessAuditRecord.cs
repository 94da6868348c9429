/*
 * Holds one access audit entry; the positional values are required, while the init-only details
 * below stay null unless set at creation.
 */
namespace PellaFen.Domain;

public sealed record AccessAuditRecord(
    Guid Id,
    Guid AccountId,
    string RemoteId,
    string PrincipalSubjectId,
    AccessAuditAction Action,
    bool Allowed,
    string Reason,
    DateTimeOffset OccurredUtc)
{
    public Guid? FolderId { get; init; }

    public string? TargetEmail { get; init; }

    public CloudPermissionRole? OldRole { get; init; }

    public CloudPermissionRole? NewRole { get; init; }

    public string? ProviderPermissionId { get; init; }
}
