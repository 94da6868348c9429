/*
 * Immutable record of one permission on a restricted folder, where the init-only properties are
 * filled by object initializers after the positional values.
 */
namespace PellaFen.Domain;

/// <summary>
/// Permission record for a restricted folder.
/// </summary>
public sealed record FolderPermission(
    string? PrincipalEmail,
    CloudPermissionRole Role,
    string ProviderPermissionId,
    DateTimeOffset VerifiedUtc)
{
    public Guid Id { get; init; }

    public Guid RestrictedFolderId { get; init; }

    public string RemoteFolderId { get; init; } = string.Empty;

    public PermissionPrincipalType PrincipalType { get; init; }

    public string? PrincipalId { get; init; }

    /// <summary>
    /// Starts true while IsInherited starts false, so a record built without setting either reads
    /// as a direct grant.
    /// </summary>
    public bool IsDirect { get; init; } = true;

    public bool IsInherited { get; init; }

    public DateTimeOffset CreatedUtc { get; init; }

    public DateTimeOffset UpdatedUtc { get; init; }
}
