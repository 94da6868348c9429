namespace PellaFen.Application.SystemServices;

/// <summary>
/// Ручная проверка обновлений (минимальный честный отказ без канала
/// обновления). Автоустановки и фоновых таймеров нет; запрос —
/// явное действие, отсутствие канала возвращается достоверным отказом.
/// </summary>
public sealed class ManualUpdateService : IUpdateService
{
    public Task<UpdateAvailability> CheckAsync(CancellationToken cancellationToken)
    {
        // Honours a token cancelled before the call even though the check itself is synchronous.
        cancellationToken.ThrowIfCancellationRequested();

        // Falls back to 1.0 when the assembly carries no version, so CurrentVersion is never null.
        var current = typeof(ManualUpdateService).Assembly.GetName().Version ?? new Version(1, 0);
        return Task.FromResult(new UpdateAvailability(false, current, null, null));
    }
}
