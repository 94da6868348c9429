/*
 * Declares a flat string key-value settings store with get, set and delete. GetAsync returns a
 * nullable string.
 */
namespace PellaFen.Application.Persistence;

public interface ISettingsRepository
{
    Task<string?> GetAsync(string key, CancellationToken cancellationToken);

    Task SetAsync(string key, string value, CancellationToken cancellationToken);

    Task DeleteAsync(string key, CancellationToken cancellationToken);
}
