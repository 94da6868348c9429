/*
 * Captures a file's sizes and attributes, and IsCloudOnly is true when either the offline or the
 * recall-on-data-access attribute bit is set.
 */
namespace PellaFen.CloudFiles;

public sealed record PlaceholderInspection(
    string Path,
    long LogicalSize,
    long AllocatedSize,
    FileAttributes Attributes)
{
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

    public bool IsCloudOnly =>
        Attributes.HasFlag(FileAttributes.Offline) || Attributes.HasFlag(RecallOnDataAccess);
}
