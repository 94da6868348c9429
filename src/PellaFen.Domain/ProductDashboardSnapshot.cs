/*
 * Carries an immutable, value-compared snapshot of one account's dashboard figures, job statistics
 * and runtime health, stamped with its refresh time.
 */
namespace PellaFen.Domain;

public sealed record ProductDashboardSnapshot(
    Guid AccountId,
    string DisplayName,
    string Email,
    string LocalPath,
    long CloudLogicalBytes,
    long OfflineLogicalBytes,
    int Files,
    int Folders,
    int CloudOnlyItems,
    int PinnedItems,
    SyncJobStatistics Jobs,
    int UnresolvedConflicts,
    int AccessWarnings,
    RuntimeHealth Runtime,
    DateTimeOffset RefreshedUtc);
