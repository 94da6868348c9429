/*
 * Describes one mock cloud object and the metadata a placeholder needs.
 */
namespace PellaFen.CloudFiles;

public sealed record MockCloudItem(
    string RemoteId,
    string Name,
    long LogicalSize,
    DateTime CreatedUtc,
    DateTime ModifiedUtc);
