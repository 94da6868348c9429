/*
 * Defines what a cloud storage backend supplies: authentication, lookup and listing of items,
 * whole or ranged reads, upload and update from a local path, folder creation, delete, rename,
 * move and change enumeration. Items are addressed by remote id. Only CreateFolderAsync has a
 * default body; it returns a task faulted with NotSupportedException.
 */
using PellaFen.Domain;

namespace PellaFen.Application.Cloud;

/// <summary>Provider contract for cloud storage backends.</summary>
public interface ICloudProvider
{
    string ProviderId { get; }

    CloudProviderCapabilities Capabilities { get; }

    Task AuthenticateAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Null when the item is gone or trashed.
    /// </summary>
    Task<CloudItem?> GetItemAsync(string remoteId, CancellationToken cancellationToken);
    Task<IReadOnlyList<CloudItem>> ListChildrenAsync(string parentId, CancellationToken cancellationToken);

    Task<Stream> OpenReadAsync(string remoteId, CancellationToken cancellationToken);
    Task<Stream> OpenReadRangeAsync(string remoteId, long offset, long length, CancellationToken cancellationToken);

    /// <summary>
    /// UploadAsync adds a new item under a parent id, while UpdateAsync writes new content to an
    /// existing remote id; in both, progress is nullable, and each returns the resulting CloudItem.
    /// </summary>
    Task<CloudItem> UploadAsync(string localPath, string remoteParentId, IProgress<TransferProgress>? progress, CancellationToken cancellationToken);
    Task<CloudItem> UpdateAsync(string remoteId, string localPath, IProgress<TransferProgress>? progress, CancellationToken cancellationToken);
    Task<CloudItem> CreateFolderAsync(string name, string remoteParentId, CancellationToken cancellationToken)
        => Task.FromException<CloudItem>(new NotSupportedException("Folder creation is not supported."));

    Task DeleteAsync(string remoteId, CancellationToken cancellationToken);
    Task RenameAsync(string remoteId, string newName, CancellationToken cancellationToken);
    Task MoveAsync(string remoteId, string newParentId, CancellationToken cancellationToken);

    Task<CloudChangeBatch> GetChangesAsync(string? cursor, CancellationToken cancellationToken);
}
