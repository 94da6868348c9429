/*
 * Registers the Windows cloud-files platform as the one ICloudFilesPlatform instance per
 * container; a null collection throws before anything is added.
 */
using PellaFen.Application.CloudFiles;
using Microsoft.Extensions.DependencyInjection;

namespace PellaFen.CloudFiles;

public static class DependencyInjection
{
    public static IServiceCollection AddPellaFenCloudFiles(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddSingleton<ICloudFilesPlatform, WindowsCloudFilesPlatform>();
        return services;
    }
}
