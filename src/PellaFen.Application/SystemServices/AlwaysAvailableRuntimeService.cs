namespace PellaFen.Application.SystemServices;

/// <summary>
/// Нейтральная реализация до подключения Windows-сигналов состояния. Она не
/// симулирует сетевые или resume-события; готовность остаётся всегда
/// доступной, а потоки приложений продолжают применять обычную отмену и бюджет.
/// </summary>
public sealed class AlwaysAvailableRuntimeService : IRuntimeAvailabilityService
{
    /// <summary>
    /// The status is fixed at creation; MinValue marks that no state change has ever been seen.
    /// </summary>
    public RuntimeAvailabilityStatus Status { get; } = new(
        NetworkAvailable: true,
        Suspended: false,
        ChangedUtc: DateTimeOffset.MinValue);

    public Task WaitUntilReadyAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Status is always ready, so waiting completes at once.
        return Task.CompletedTask;
    }

    /// <summary>
    /// The pause flag is not stored here, so Status keeps UserPaused false and IsReady stays true.
    /// </summary>
    public Task SetUserPausedAsync(bool paused, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }
}
