/*
 * Registers the sync layer's services in the dependency-injection container as singletons and its
 * background workers as hosted services, returning the same collection so calls can be chained.
 */
using PellaFen.Application.Cloud;
using PellaFen.Application.CloudFiles;
using Microsoft.Extensions.DependencyInjection;
namespace PellaFen.Sync;
public static class DependencyInjection
{
    public static IServiceCollection AddPellaFenSync(this IServiceCollection services)
    {
        // A null collection throws at once rather than at the first registration.
        ArgumentNullException.ThrowIfNull(services);
        services.AddSingleton<ISyncJobStore, PersistentSyncJobStore>();
        services.AddSingleton<ICloudToPlaceholderService, CloudToPlaceholderService>();
        services.AddSingleton<ICloudDehydrationService, CloudDehydrationService>();
        services.AddSingleton<ICloudPinningService, CloudPinningService>();
        services.AddSingleton<IFileStabilityChecker, FileStabilityChecker>();
        services.AddSingleton<ILocalReconciliationService, LocalReconciliationService>();
        services.AddSingleton<ILocalToCloudJobProcessor, LocalToCloudJobProcessor>();
        services.AddSingleton<IRemoteChangeSyncService, RemoteChangeSyncService>();
        services.AddSingleton<IRemoteToLocalJobProcessor, RemoteToLocalJobProcessor>();
        services.AddSingleton<IConflictResolutionService, ConflictResolutionService>();
        services.AddSingleton<IPrivateFolderService, PrivateFolderService>();
        services.AddSingleton<INamespaceAuthorizationService, NamespaceAuthorizationService>();
        services.AddSingleton<IActiveTransferRegistry, ActiveTransferRegistry>();
        services.AddSingleton<IPermissionReconciliationService, PermissionReconciliationService>();
        services.AddSingleton<IProductDashboardService, ProductDashboardService>();

        // The concrete type is registered once and both interfaces resolve to that one instance,
        // so folder-access and access-authorization callers share a single object.
        services.AddSingleton<FolderAccessService>();
        services.AddSingleton<IFolderAccessService>(provider => provider.GetRequiredService<FolderAccessService>());
        services.AddSingleton<IAccessAuthorizationService>(provider => provider.GetRequiredService<FolderAccessService>());
        services.AddSingleton<ICloudFileHydrationSource, ProviderHydrationSource>();
        // The host starts hosted services in registration order, so the connection service is
        // started before the monitor and the workers.
        services.AddHostedService<CloudFilesConnectionHostedService>();
        services.AddHostedService<LocalChangeMonitor>();
        services.AddHostedService<LocalToCloudWorker>();
        services.AddHostedService<RemoteChangeWorker>();
        services.AddHostedService<PermissionReconciliationWorker>();
        return services;
    }
}
