/*
 * Builds and runs the program's real dependency-injection host for tests, configured from
 * appsettings.json plus in-memory settings for a temporary data folder and, when a
 * GoogleStandInServer is given, its endpoints and an OAuth client. StartAsync registers the
 * program's modules, then swaps the Windows-only services, then applies the caller's replacements,
 * so a test's replacements win over both. StopAsync and DisposeAsync may both run; the _stopped
 * flag turns the second stop into a no-op, and disposal clears SQLite pools before deleting a
 * folder the host created itself.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using PellaFen.Application;
using PellaFen.Application.Cloud;
using PellaFen.Application.CloudFiles;
using PellaFen.Application.SystemServices;
using PellaFen.CloudFiles;
using PellaFen.GoogleDrive;
using PellaFen.Infrastructure;
using PellaFen.Stubs;
using PellaFen.Stubs.GoogleStandIn;
using PellaFen.Sync;
using PellaFen.WindowsIntegration;

namespace PellaFen.Tests;

/// <summary>
/// Builds the program's host with the program's own registration chain, as App does, from the
/// shipped appsettings.json plus a temporary folder and the Google stand-in's address. Only the
/// Windows host pieces are replaced by their stand-ins.
/// </summary>
public sealed class ProgramHost : IAsyncDisposable
{
    public const string ClientId = "test-client.apps.example";

    /// <summary>
    /// True only when StartAsync created the folder; a folder the caller supplied is left in place
    /// so another host can start on the same data.
    /// </summary>
    private readonly bool _ownsDirectory;
    private bool _stopped;

    static ProgramHost()
    {
        // The OAuth library opens the sign-in address with xdg-open; the stand-in script comes first.
        var stubs = Path.Combine(RepositoryRoot, "stubs");
        // Runs once per test process, before the first host starts; the stubs folder is put ahead
        // of every other PATH entry.
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    private ProgramHost(string directory, bool ownsDirectory, IHost host)
    {
        Directory = directory;
        _ownsDirectory = ownsDirectory;
        Host = host;
    }

    /// <summary>
    /// Static initializers run before the static constructor body, so this is already set when PATH
    /// is built.
    /// </summary>
    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    public string Directory { get; }

    public IHost Host { get; }

    public IServiceProvider Services => Host.Services;

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>
    /// The cast throws InvalidCastException if a test's replace registered a different
    /// ICloudFilesPlatform.
    /// </summary>
    public FileSystemCloudFilesPlatform Platform => (FileSystemCloudFilesPlatform)Get<ICloudFilesPlatform>();

    /// <summary>
    /// Starts the host. With a stand-in, the OAuth client is configured unless configureClient is
    /// false; replace swaps further services after the program's own registrations.
    /// </summary>
    public static async Task<ProgramHost> StartAsync(
        string? directory = null,
        GoogleStandInServer? google = null,
        bool configureClient = true,
        Action<IServiceCollection>? replace = null)
    {
        var ownsDirectory = directory is null;
        directory ??= System.IO.Directory.CreateTempSubdirectory("pellafen-").FullName;
        var settings = new Dictionary<string, string?>
        {
            ["PellaFen:DataDirectory"] = Path.Combine(directory, "AppData")
        };
        if (google is not null)
        {
            var address = google.BaseAddress;
            // Every Google endpoint, including the Drive API base, is resolved against the
            // server's base address.
            settings["GoogleDrive:OAuth:AuthorizationEndpoint"] = new Uri(address, "o/oauth2/v2/auth").ToString();
            settings["GoogleDrive:OAuth:TokenEndpoint"] = new Uri(address, "token").ToString();
            settings["GoogleDrive:OAuth:RevokeEndpoint"] = new Uri(address, "revoke").ToString();
            settings["GoogleDrive:OAuth:UserInfoEndpoint"] = new Uri(address, "v1/userinfo").ToString();
            settings["GoogleDrive:OAuth:DriveBaseUri"] = new Uri(address, "drive/v3/").ToString();
            if (configureClient)
            {
                settings["GoogleDrive:OAuth:ClientId"] = ClientId;
                settings["GoogleDrive:OAuth:ClientSecret"] = "test-secret";
            }
        }

        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        // Default sources such as environment variables and the command line are dropped; the
        // in-memory settings are added after the JSON file and override it.
        builder.Configuration.Sources.Clear();
        builder.Configuration
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .AddInMemoryCollection(settings);
        builder.Services
            .AddPellaFenApplication()
            .AddPellaFenInfrastructure(builder.Configuration)
            .AddPellaFenCloudFiles()
            .AddPellaFenSync()
            .AddPellaFenGoogleDrive(builder.Configuration)
            .AddPellaFenWindowsIntegration();
        // ValidateOnBuild makes Build fail when any registered service cannot be constructed, and
        // ValidateScopes refuses scoped services taken from the root provider.
        builder.ConfigureContainer(new DefaultServiceProviderFactory(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true }));
        // Must run after the program's registrations so Replace finds them; credentials are kept
        // as files under the temporary folder.
        ReplaceWindowsPieces(builder.Services, Path.Combine(directory, "Credentials"));
        // Runs last, so it can also override the Windows swaps.
        replace?.Invoke(builder.Services);
        var host = builder.Build();
        await host.StartAsync();
        return new ProgramHost(directory, ownsDirectory, host);
    }

    public async Task StopAsync()
    {
        if (_stopped)
        {
            return;
        }

        _stopped = true;
        await Host.StopAsync();
        Host.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        // Runs after the host is disposed so pooled SQLite connections no longer hold the database
        // file when the folder is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (_ownsDirectory)
        {
            System.IO.Directory.Delete(Directory, recursive: true);
        }
    }

    /// <summary>
    /// Connects the stand-in's default user through the program's own sign-in.
    /// </summary>
    public Task<CloudAuthenticationStatus> ConnectAsync() =>
        Get<ICloudAuthenticationService>().ConnectAsync(CancellationToken.None);

    private static void ReplaceWindowsPieces(IServiceCollection services, string credentialsDirectory)
    {
        // Replace removes the first registration of the service type and adds this one in its
        // place.
        services.Replace(ServiceDescriptor.Singleton<ICloudFilesPlatform>(provider =>
            new FileSystemCloudFilesPlatform(provider.GetRequiredService<ICloudFileHydrationSource>())));
        services.Replace(ServiceDescriptor.Singleton<ISecureCredentialStore>(new FileCredentialStore(credentialsDirectory)));
        services.Replace(ServiceDescriptor.Singleton<IRuntimeAvailabilityService, AlwaysAvailableRuntimeService>());
        // The runtime service's hosted start subscribes to Windows power events; it is left out.
        services.RemoveAll(descriptor => descriptor.ServiceType == typeof(IHostedService) &&
            descriptor.ImplementationFactory?.Method.DeclaringType?.FullName?.StartsWith(typeof(WindowsIntegration.DependencyInjection).FullName!, StringComparison.Ordinal) == true);
    }

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until one holds PellaFen.sln, and throws once the
        // filesystem root has been passed.
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "PellaFen.sln")))
        {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new InvalidOperationException("The repository root was not found.");
    }
}

internal static class ServiceCollectionRemoval
{
    public static void RemoveAll(this IServiceCollection services, Func<ServiceDescriptor, bool> match)
    {
        // The matches are copied to an array first because removing from the collection while
        // enumerating it would throw.
        foreach (var descriptor in services.Where(match).ToArray())
        {
            services.Remove(descriptor);
        }
    }
}
