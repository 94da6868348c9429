namespace PellaFen.Sync;

/// <summary>
/// Summarizes local filesystem reconciliation for one sync root.
/// </summary>
public sealed record LocalReconciliationResult(
    string LocalPath,
    int EntriesScanned,
    int UploadsQueued,
    int UpdatesQueued,
    int RenamesQueued,
    int MovesQueued,
    int DeletesQueued,
    int UnstableFilesSkipped,
    int IgnoredEntries,
    int MassDeleteCandidates,
    bool CloudDeletionPaused);
