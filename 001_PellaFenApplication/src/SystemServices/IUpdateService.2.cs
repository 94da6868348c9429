namespace PellaFen.Application.SystemServices;

/// <summary>
/// Минимальный ручной контракт проверки обновлений. Автоустановка и фоновые
/// таймеры вне области первого каркаса: запрос выполняется явным действием, а
/// отсутствие канала обновления возвращается как достоверный отказ.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// A missing update channel is a valid answer with IsAvailable false, not an exception.
    /// </summary>
    Task<UpdateAvailability> CheckAsync(CancellationToken cancellationToken);
}
