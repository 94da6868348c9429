/*
 * Registers the Windows integration services with the container: a fixed integration status, a
 * DPAPI credential store, startup registration and two hosted services. Every registration is a
 * singleton or a hosted service.
 */
using PellaFen.WindowsIntegration.Security;
using PellaFen.Application.SystemServices;
using Microsoft.Extensions.DependencyInjection;

namespace PellaFen.WindowsIntegration;

public static class DependencyInjection
{
    public static IServiceCollection AddPellaFenWindowsIntegration(
        this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddSingleton(new WindowsIntegrationStatus(
            StartupRegistrationEnabled: true,
            Description: "Production runtime integration"));
        services.AddSingleton<ISecureCredentialStore, DpapiCredentialStore>();
        services.AddSingleton<RuntimeAvailabilityService>();
        // The interface and the hosted-service registrations both resolve the concrete singleton.
        // This way the instance that receives system events and updates status is the same one
        // callers query and wait on.
        services.AddSingleton<IRuntimeAvailabilityService>(provider =>
            provider.GetRequiredService<RuntimeAvailabilityService>());
        services.AddHostedService(provider =>
            provider.GetRequiredService<RuntimeAvailabilityService>());
        services.AddSingleton<IStartupRegistrationService, StartupRegistrationService>();
        services.AddHostedService<ExplorerNavigationPaneHostedService>();
        return services;
    }
}
