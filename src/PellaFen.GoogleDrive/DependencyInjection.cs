/*
 * Registers the Google Drive backend in a dependency-injection container. OAuth options are read
 * from configuration and then overridden by credentials in the secure store, and a named HTTP
 * client is set up for the OAuth client. Each provider and permission service is a singleton, and
 * the cloud-facing interfaces resolve to those same instances. The method returns the same
 * collection so calls can be chained.
 */
using PellaFen.Application.Cloud;
using PellaFen.Application.SystemServices;
using PellaFen.GoogleDrive.Authentication;
using PellaFen.GoogleDrive.Provider;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace PellaFen.GoogleDrive;

public static class DependencyInjection
{
    public static IServiceCollection AddPellaFenGoogleDrive(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        // Configure runs after Bind, so valid stored credentials replace the configured ClientId
        // and ClientSecret. The store is read synchronously by blocking on LoadAsync the first
        // time the options are built.
        services.AddOptions<GoogleOAuthOptions>()
            .Bind(configuration.GetSection(GoogleOAuthOptions.SectionName))
            .Configure<ISecureCredentialStore>(static (options, credentialStore) =>
            {
                var stored = SecureGoogleOAuthConfigurationService
                    .LoadAsync(credentialStore, CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();

                // A null or invalid stored record leaves the values from configuration unchanged.
                if (stored?.IsValid == true)
                {
                    options.ClientId = stored.ClientId;
                    options.ClientSecret = stored.ClientSecret;
                }
            });

        // The client is keyed by the name of GoogleApiOAuthClient, so it must be requested under
        // that exact name. Calls time out after 30 seconds.
        services.AddHttpClient(nameof(GoogleApiOAuthClient), static client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("PellaFen/0.2");
        });

        services.AddSingleton<SecureGoogleDataStore>();
        services.AddSingleton<IGoogleOAuthClient, GoogleApiOAuthClient>();
        services.AddSingleton<ICloudAuthenticationService, GoogleAuthenticationService>();
        services.AddSingleton<IGoogleOAuthConfigurationService, SecureGoogleOAuthConfigurationService>();
        services.AddSingleton<IGoogleDriveServiceFactory, GoogleDriveServiceFactory>();
        services.AddSingleton<GoogleDriveProvider>();
        services.AddSingleton<GoogleDrivePermissionService>();
        // The interface hands back the concrete GoogleDriveProvider singleton, so both resolve to
        // one shared object and not two separate providers.
        services.AddSingleton<ICloudProvider>(static provider =>
            provider.GetRequiredService<GoogleDriveProvider>());
        services.AddSingleton<ICloudProviderFactory, GoogleDriveProviderFactory>();
        // As with the provider, both the interface and the concrete type resolve to one instance.
        services.AddSingleton<ICloudPermissionService>(static provider =>
            provider.GetRequiredService<GoogleDrivePermissionService>());
        services.AddSingleton<ICloudPermissionServiceFactory, GoogleDrivePermissionServiceFactory>();
        // The status is built once at registration, with AuthenticationConfigured fixed at true.
        services.AddSingleton(new GoogleDriveModuleStatus(
            true,
            "Production Google Drive backend"));

        return services;
    }
}

public sealed record GoogleDriveModuleStatus(
    bool AuthenticationConfigured,
    string Description);
