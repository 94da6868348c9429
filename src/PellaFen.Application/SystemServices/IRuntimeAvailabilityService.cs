namespace PellaFen.Application.SystemServices;

public sealed record RuntimeAvailabilityStatus(
    bool NetworkAvailable,
    bool Suspended,
    DateTimeOffset ChangedUtc,
    bool UserPaused = false)
{
    /// <summary>
    /// Remote work proceeds only when the network is up, the system is not suspended and the user
    /// has not paused.
    /// </summary>
    public bool IsReady => NetworkAvailable && !Suspended && !UserPaused;
}

/// <summary>
/// Сообщает готовность выполнения удалённых операций. Локальные проверочные
/// чексуммы и неразрушающее состояние вне области ожидания этого сервиса.
/// Отмена останавливает ожидание без удержания фонового потока.
/// </summary>
public interface IRuntimeAvailabilityService
{
    RuntimeAvailabilityStatus Status { get; }
    /// <summary>
    /// Completes once the status is ready, a user pause set through SetUserPausedAsync included;
    /// cancellation ends the wait by throwing.
    /// </summary>
    Task WaitUntilReadyAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Явная локальная пауза — настоящий флаг состояния: флаг не ведёт себя
    /// как отсутствующая сеть и не обходится разрушающими действиями.
    /// </summary>
    Task SetUserPausedAsync(bool paused, CancellationToken cancellationToken);
}
