using PellaFen.Domain;

namespace PellaFen.Application.SystemServices;

public interface IApplicationPreferencesService
{
    /// <summary>
    /// Holds the last loaded or saved preferences without further I/O.
    /// </summary>
    ApplicationPreferences Current { get; }

    Task<ApplicationPreferences> LoadAsync(CancellationToken cancellationToken);

    Task SaveAsync(ApplicationPreferences preferences, CancellationToken cancellationToken);
}

public interface IStartupRegistrationService
{
    /// <summary>
    /// Start at login state; SetEnabledAsync changes it.
    /// </summary>
    bool IsEnabled { get; }

    Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken);
}

/// <summary>
/// Минимальный ручной контракт проверки обновлений. Автоустановка и фоновые
/// таймеры вне области первого каркаса: запрос выполняется явным действием, а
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
