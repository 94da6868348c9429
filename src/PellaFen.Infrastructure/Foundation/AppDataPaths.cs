using Microsoft.Extensions.Configuration;
using PellaFen.Application.SystemServices;

namespace PellaFen.Infrastructure.Foundation;

/// <summary>
/// The program's data folders, under the user's local application data folder in "PellaFen";
/// the setting PellaFen:DataDirectory moves them elsewhere.
/// </summary>
public sealed class AppDataPaths : IAppDataPaths
{
    private volatile bool _created;

    public AppDataPaths(IConfiguration configuration)
    {
        RootDirectory = Path.GetFullPath(configuration["PellaFen:DataDirectory"] is { Length: > 0 } configured
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PellaFen"));
    }

    public string RootDirectory { get; }

    public string DataDirectory => Path.Combine(RootDirectory, "Data");

    public string DatabasePath => Path.Combine(DataDirectory, "pellafen.db");

    public string LogsDirectory => Path.Combine(RootDirectory, "Logs");

    public string CacheDirectory => Path.Combine(RootDirectory, "Cache");

    public string TempDirectory => Path.Combine(RootDirectory, "Temp");

    public string CredentialsDirectory => Path.Combine(RootDirectory, "Credentials");

    /// <summary>
    /// Runs on every connection, so after the first call it only checks a flag.
    /// </summary>
    public void EnsureCreated()
    {
        if (_created)
        {
            return;
        }

        foreach (var directory in new[] { DataDirectory, LogsDirectory, CacheDirectory, TempDirectory, CredentialsDirectory })
        {
            Directory.CreateDirectory(directory);
        }

        _created = true;
    }
}
