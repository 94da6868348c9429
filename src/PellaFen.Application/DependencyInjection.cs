/*
 * Registers the application layer's services on a DI container: the system clock as a singleton
 * TimeProvider, and ManualUpdateService as the singleton IUpdateService.
 */
using Microsoft.Extensions.DependencyInjection;
using PellaFen.Application.SystemServices;

namespace PellaFen.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddPellaFenApplication(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<IUpdateService, ManualUpdateService>();
        return services;
    }
}
