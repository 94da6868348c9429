/*
 * Declares preference handling and startup registration. Current is a synchronous view of the
 * preferences, alongside async load and save. The startup registration flag is read through
 * IsEnabled and changed through SetEnabledAsync.
 */
using PellaFen.Domain;

namespace PellaFen.Application.SystemServices;

public interface IApplicationPreferencesService
{
    ApplicationPreferences Current { get; }

    Task<ApplicationPreferences> LoadAsync(CancellationToken cancellationToken);

    Task SaveAsync(ApplicationPreferences preferences, CancellationToken cancellationToken);
}

public interface IStartupRegistrationService
{
    bool IsEnabled { get; }

    Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken);
}
