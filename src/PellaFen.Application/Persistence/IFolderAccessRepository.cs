/*
 * Declares storage for a restricted folder's permission list, keyed by that folder's Guid.
 * ReplaceAsync writes a whole list together with the remote folder id and a timestamp supplied by
 * the caller, not taken from the store.
 */
using PellaFen.Domain;

namespace PellaFen.Application.Persistence;

public interface IFolderAccessRepository
{
    Task<IReadOnlyList<FolderPermission>> ListAsync(
        Guid restrictedFolderId,
        CancellationToken cancellationToken);

    Task ReplaceAsync(
        Guid restrictedFolderId,
        string remoteFolderId,
        IReadOnlyList<FolderPermission> permissions,
        DateTimeOffset utcNow,
        CancellationToken cancellationToken);

    Task InvalidateAsync(Guid restrictedFolderId, CancellationToken cancellationToken);
}
