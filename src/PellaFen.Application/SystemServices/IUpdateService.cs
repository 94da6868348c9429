namespace PellaFen.Application.SystemServices;

/// <summary>
/// Минимальный ручной контракт проверки обновлений. Автоустановки и фоновых
/// таймеров нет: запрос выполняется явным действием, а
/// отсутствие канала обновления возвращается как достоверный отказ.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Checks whether a newer build can be installed.
    /// A missing update channel is a valid answer with IsAvailable false, not an exception.
    /// </summary>
    Task<UpdateAvailability> CheckAsync(CancellationToken cancellationToken);
}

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
