namespace PellaFen.Application.SystemServices;

/// <summary>
/// Snapshot of the local database check; CheckedUtc records when it was taken, not when the schema
/// changed.
/// </summary>
public sealed record FoundationStatus(
    bool DatabaseReady,
    int DatabaseSchemaVersion,
    string DatabasePath,
    DateTimeOffset CheckedUtc);

/// <summary>
/// When IsAvailable is false, AvailableVersion and ReleaseUri are null and only CurrentVersion
/// carries meaning.
/// </summary>
public sealed record UpdateAvailability(
    bool IsAvailable,
    Version CurrentVersion,
    Version? AvailableVersion,
    Uri? ReleaseUri);
