/*
 * Declares the platform layer for cloud-file placeholders under a sync root: registering,
 * connecting, disconnecting and unregistering the root, and applying, moving, removing,
 * dehydrating and inspecting placeholders. Root-level calls take only the sync root path.
 * Placeholder calls add either a path relative to that root or a CloudFilesPlaceholder. Every
 * member from SetPinStateAsync onward has a default body that returns a faulted task carrying
 * NotSupportedException, so an implementation can leave out the ones its platform cannot perform.
 */
using PellaFen.Domain;

namespace PellaFen.Application.CloudFiles;

/// <summary>
/// This record pairs a placeholder's identity with two byte counts and its pin and in-sync states.
/// </summary>
public sealed record CloudFilesPlaceholderState(
    CloudFileIdentity Identity,
    long OnDiskDataSize,
    long ModifiedDataSize,
    PinState PinState,
    InSyncState InSyncState);

public interface ICloudFilesPlatform
{
    Task<CloudFilesPlatformVersion> GetVersionAsync(CancellationToken cancellationToken);

    Task<bool> IsRegisteredAsync(string syncRootPath, CancellationToken cancellationToken);

    Task RegisterAsync(CloudFilesSyncRootRegistration registration, CancellationToken cancellationToken);

    Task ApplyPlaceholderAsync(string syncRootPath, CloudFilesPlaceholder placeholder, CancellationToken cancellationToken);

    Task ConnectAsync(string syncRootPath, CancellationToken cancellationToken);

    Task DisconnectAsync(string syncRootPath, CancellationToken cancellationToken);

    Task MovePlaceholderAsync(
        string syncRootPath,
        string currentRelativePath,
        string newRelativePath,
        CancellationToken cancellationToken);

    Task RemovePlaceholderAsync(string syncRootPath, string relativePath, CancellationToken cancellationToken);

    Task DehydratePlaceholderAsync(string syncRootPath, string relativePath, CancellationToken cancellationToken);

    Task UnregisterAsync(string syncRootPath, CancellationToken cancellationToken);

    /// <summary>
    /// The default returns a faulted task rather than throwing, so the NotSupportedException
    /// appears only when the caller awaits. Because it is a default interface member, it can be
    /// reached only through an ICloudFilesPlatform reference, not through the implementing class
    /// type.
    /// </summary>
    Task SetPinStateAsync(
        string syncRootPath,
        string relativePath,
        PinState pinState,
        bool recurse,
        CancellationToken cancellationToken)
        => Task.FromException(new NotSupportedException("Placeholder pinning is not supported."));

    /// <summary>
    /// Null when no placeholder stands at the path.
    /// </summary>
    Task<CloudFilesPlaceholderState?> GetPlaceholderStateAsync(
        string syncRootPath,
        string relativePath,
        CancellationToken cancellationToken)
        => Task.FromException<CloudFilesPlaceholderState?>(
            new NotSupportedException("Placeholder inspection is not supported."));

    Task ConvertLocalItemToPlaceholderAsync(
        string syncRootPath,
        CloudFilesPlaceholder placeholder,
        bool markInSync,
        CancellationToken cancellationToken)
        => Task.FromException(
            new NotSupportedException("Placeholder conversion is not supported."));

    Task UpdatePlaceholderAfterUploadAsync(
        string syncRootPath,
        CloudFilesPlaceholder placeholder,
        CancellationToken cancellationToken)
        => Task.FromException(new NotSupportedException("Placeholder update is not supported."));

    Task UpdatePlaceholderFromCloudAsync(
        string syncRootPath,
        CloudFilesPlaceholder placeholder,
        bool dehydrate,
        CancellationToken cancellationToken)
        => Task.FromException(
            new NotSupportedException("Remote placeholder update is not supported."));

    Task DiscardLocalChangesAndUpdatePlaceholderAsync(
        string syncRootPath,
        CloudFilesPlaceholder placeholder,
        CancellationToken cancellationToken)
        => Task.FromException(
            new NotSupportedException("Local change discard is not supported."));
}
