using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PellaFen.Application;
using PellaFen.Infrastructure;

namespace PellaFen.Tests;

/// <summary>
/// Builds the program's host as App does, from the shipped appsettings.json, with its data folder
/// in a temporary directory that is removed on dispose.
/// </summary>
public sealed class ProgramHost : IAsyncDisposable
{
    private readonly bool _ownsDirectory;
    private bool _stopped;

    private ProgramHost(string directory, bool ownsDirectory, IHost host)
    {
        Directory = directory;
        _ownsDirectory = ownsDirectory;
        Host = host;
    }

    public string Directory { get; }

    public IHost Host { get; }

    public IServiceProvider Services => Host.Services;

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public static async Task<ProgramHost> StartAsync(string? directory = null)
    {
        var ownsDirectory = directory is null;
        directory ??= System.IO.Directory.CreateTempSubdirectory("pellafen-").FullName;
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        builder.Configuration.Sources.Clear();
        builder.Configuration
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["PellaFen:DataDirectory"] = Path.Combine(directory, "AppData")
            });
        builder.Services.AddPellaFenApplication().AddPellaFenInfrastructure(builder.Configuration);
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
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (_ownsDirectory)
        {
            System.IO.Directory.Delete(Directory, recursive: true);
        }
    }
}
