/*
 * Converts Google Drive API file metadata into the domain CloudItem, and escapes text for use
 * inside quoted literals in Drive query strings.
 */
using System.Globalization;
using Google.Apis.Drive.v3.Data;
using PellaFen.Domain;
using PellaFen.GoogleDrive.Authentication;

namespace PellaFen.GoogleDrive.Provider;

public static class GoogleDriveFileMapper
{
    public const string FolderMimeType = "application/vnd.google-apps.folder";
    public const string GoogleWorkspaceMimePrefix = "application/vnd.google-apps.";

    public static CloudItem Map(Google.Apis.Drive.v3.Data.File file)
    {
        ArgumentNullException.ThrowIfNull(file);

        // Incomplete metadata throws instead of producing an item with no identity.
        if (string.IsNullOrWhiteSpace(file.Id) || string.IsNullOrWhiteSpace(file.Name))
        {
            throw new InvalidDataException("Google Drive returned incomplete file metadata.");
        }

        // Only the exact folder MIME type, compared ordinally, gives a Folder. Other Workspace
        // types under the shared prefix map to File.
        var itemType = string.Equals(file.MimeType, FolderMimeType, StringComparison.Ordinal)
            ? CloudItemType.Folder
            : CloudItemType.File;

        // Only the first parent is kept. A missing Size becomes 0, and ETag uses Md5Checksum,
        // falling back to HeadRevisionId when there is none.
        return new CloudItem(
            Provider: GoogleAuthenticationService.GoogleDriveProviderId,
            RemoteId: file.Id,
            RemoteParentId: file.Parents?.FirstOrDefault(),
            Name: file.Name,
            ItemType: itemType,
            LogicalSize: file.Size ?? 0,
            ETag: file.Md5Checksum ?? file.HeadRevisionId,
            Version: file.Version?.ToString(CultureInfo.InvariantCulture),
            CreatedUtc: file.CreatedTimeDateTimeOffset,
            ModifiedUtc: file.ModifiedTimeDateTimeOffset);
    }

    public static string EscapeQueryLiteral(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);

        // Backslashes are doubled before quotes are escaped, so the backslash added before each
        // quote is not doubled again. For example, it's becomes it\'s, not it\\'s.
        return value
            .Replace(@"\", @"\\", StringComparison.Ordinal)
            .Replace("'", @"\'", StringComparison.Ordinal);
    }
}
