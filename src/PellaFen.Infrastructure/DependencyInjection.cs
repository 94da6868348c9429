/*
 * Binds the "PellaFen" configuration section to options that must all be positive, then registers
 * the local storage, crash reporting, SQLite repository and startup services as singletons, and
 * finally adds logging. Options are checked when the host starts, and the database is migrated by
 * a hosted service at that same point, so bad settings or a failed migration show up at startup
 * rather than on first use.
 */
using PellaFen.Application.Persistence;
using PellaFen.Application.SystemServices;
using PellaFen.Infrastructure.Configuration;
using PellaFen.Infrastructure.Foundation;
using PellaFen.Infrastructure.Logging;
using PellaFen.Infrastructure.Persistence;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace PellaFen.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddPellaFenInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        // ValidateOnStart runs these checks when the host starts instead of on first resolution. A
        // key missing from the section keeps its default of 0 and fails; for example, no
        // BusyTimeoutMilliseconds gives "Database busy timeout must be positive."
        services
            .AddOptions<PellaFenOptions>()
            .Bind(configuration.GetSection("PellaFen"))
            .Validate(
                options => options.Database.BusyTimeoutMilliseconds > 0,
                "Database busy timeout must be positive.")
            .Validate(
                options => options.Logging.RetainedFileCountLimit > 0,
                "Logging retention must be positive.")
            .Validate(
                options => options.Logging.FileSizeLimitBytes > 0,
                "Logging file size must be positive.")
            .Validate(
                options => options.Sync.WorkerCount > 0 && options.Sync.RecoveryBatchSize > 0,
                "Sync worker and recovery values must be positive.")
            .ValidateOnStart();

        // Each registration below is a singleton, so every consumer shares one instance for the
        // life of the container.
        services.AddSingleton<IAppDataPaths, AppDataPaths>();
        services.AddSingleton<ISensitiveDataRedactor, SensitiveDataRedactor>();
        services.AddSingleton<ICrashReporter, FileCrashReporter>();
        services.AddSingleton<IApplicationPreferencesService, ApplicationPreferencesService>();
        services.AddSingleton<SqliteConnectionFactory>();
        services.AddSingleton<IDatabaseMigrator, SqliteDatabaseMigrator>();
        services.AddSingleton<ICloudAccountRepository, SqliteCloudAccountRepository>();
        services.AddSingleton<ISyncRootRepository, SqliteSyncRootRepository>();
        services.AddSingleton<ISyncItemRepository, SqliteSyncItemRepository>();
        services.AddSingleton<IProviderStateRepository, SqliteProviderStateRepository>();
        services.AddSingleton<ISyncJobRepository, SqliteSyncJobRepository>();
        services.AddSingleton<ISyncConflictRepository, SqliteSyncConflictRepository>();
        services.AddSingleton<IRestrictedFolderRepository, SqliteRestrictedFolderRepository>();
        services.AddSingleton<IFolderAccessRepository, SqliteFolderAccessRepository>();
        services.AddSingleton<IAccessAuditRepository, SqliteAccessAuditRepository>();
        services.AddSingleton<ISettingsRepository, SqliteSettingsRepository>();
        services.AddSingleton<IFoundationInitializer, FoundationInitializer>();
        services.AddSingleton<IFoundationStatusService, FoundationStatusService>();
        // The host awaits StartAsync, which runs the initializer, so an exception from migration
        // or job recovery stops the host from starting.
        services.AddHostedService<FoundationHostedService>();
        services.AddPellaFenLogging();

        return services;
    }
}
