namespace PellaFen.Sync;

/// <summary>
/// Stores a local sync job target without trusting job row fields alone.
/// </summary>
public sealed record LocalSyncJobPayload(
    string RelativePath,
    string? ParentRelativePath = null,
    string? TargetName = null);
