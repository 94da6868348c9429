/*
 * Checks that the full composition ProgramHost builds can produce every service the windows and
 * tray depend on, and that both sync workers are registered as hosted services.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PellaFen.Application.Cloud;
using PellaFen.Application.SystemServices;
using PellaFen.Sync;

namespace PellaFen.Tests;

public sealed class ProgramCompositionTests
{
    /// <summary>
    /// The services the main window, the private folders window and the tray take, resolved from
    /// the composition App builds (validated on build, with scopes checked).
    /// </summary>
    [Fact]
    public async Task EveryServiceTheWindowsAndTrayTakeResolves()
    {
        await using var host = await ProgramHost.StartAsync();
        Type[] windowServices =
        [
            typeof(ICloudAuthenticationService), typeof(IProductDashboardService), typeof(ICloudToPlaceholderService),
            typeof(ICloudPinningService), typeof(IConflictResolutionService), typeof(IApplicationPreferencesService),
            typeof(IStartupRegistrationService), typeof(IGoogleOAuthConfigurationService), typeof(IUpdateService),
            typeof(IFoundationStatusService), typeof(IRuntimeAvailabilityService), typeof(IPrivateFolderService),
            typeof(IFolderAccessService), typeof(ICrashReporter)
        ];

        // GetRequiredService throws when a type is unregistered or one of its dependencies cannot
        // be built, so each failure shows up as an exception naming the type.
        Assert.All(windowServices, type => Assert.NotNull(host.Services.GetRequiredService(type)));
        Assert.Contains(host.Services.GetServices<IHostedService>(), service => service is LocalToCloudWorker);
        Assert.Contains(host.Services.GetServices<IHostedService>(), service => service is RemoteChangeWorker);
    }
}
