using PellaFen.Application.CloudFiles;
using PellaFen.Domain;
using Windows.Win32;
using Windows.Win32.Storage.CloudFilters;
using Windows.Win32.Storage.FileSystem;

namespace PellaFen.CloudFiles;

public sealed partial class WindowsCloudFilesPlatform
{
    /// <summary>
    /// Creates the placeholder in its parent folder, or, when an item already stands there, updates
    /// the placeholder's metadata; hydrated data is kept and local edits make the update fail.
    /// </summary>
    private static unsafe void ApplyPlaceholder(string syncRootPath, CloudFilesPlaceholder placeholder)
    {
        string root = Path.GetFullPath(syncRootPath);
        string path = ResolveTarget(root, placeholder.RelativePath);
        if (File.Exists(path) || Directory.Exists(path))
        {
            EnsurePlaceholder(path);
            UpdatePlaceholder(path, placeholder, verifyInSync: true, dehydrate: false, CancellationToken.None);
            return;
        }

        string parent = Path.GetDirectoryName(path)!;
        bool isFolder = placeholder.ItemType == CloudItemType.Folder;
        byte[] identityBytes = SerializeIdentity(placeholder.Identity);
        fixed (char* name = Path.GetFileName(path))
        fixed (byte* identityPointer = identityBytes)
        {
            // Folders are created fully populated: the program pushes their children itself.
            CF_PLACEHOLDER_CREATE_INFO[] placeholders =
            [
                new CF_PLACEHOLDER_CREATE_INFO
                {
                    RelativeFileName = name,
                    FsMetadata = new CF_FS_METADATA
                    {
                        BasicInfo = new FILE_BASIC_INFO
                        {
                            CreationTime = placeholder.CreatedUtc.ToFileTime(),
                            LastAccessTime = placeholder.ModifiedUtc.ToFileTime(),
                            LastWriteTime = placeholder.ModifiedUtc.ToFileTime(),
                            ChangeTime = placeholder.ModifiedUtc.ToFileTime(),
                            FileAttributes = (uint)(isFolder ? FileAttributes.Directory : FileAttributes.Normal)
                        },
                        FileSize = isFolder ? 0 : placeholder.LogicalSize
                    },
                    FileIdentity = identityPointer,
                    FileIdentityLength = checked((uint)identityBytes.Length),
                    Flags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC |
                        (isFolder
                            ? CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION
                            : CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_NONE)
                }
            ];

            ThrowIfFailed(
                CfNative.CfCreatePlaceholders(
                    parent,
                    placeholders,
                    CF_CREATE_FLAGS.CF_CREATE_FLAG_STOP_ON_ERROR,
                    out uint entriesProcessed),
                nameof(CfNative.CfCreatePlaceholders));
            if (entriesProcessed != 1 || placeholders[0].Result.Failed)
            {
                throw new CfApiException(nameof(CfNative.CfCreatePlaceholders), placeholders[0].Result.Value);
            }
        }
    }
}
