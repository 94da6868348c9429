namespace PellaFen.Infrastructure.Configuration;

/// <summary>
/// The "PellaFen" configuration section; every value is validated as positive on start.
/// </summary>
public sealed class PellaFenOptions
{
    public DatabaseOptions Database { get; set; } = new();

    public LoggingOptions Logging { get; set; } = new();

    public SyncOptions Sync { get; set; } = new();
}

public sealed class DatabaseOptions
{
    public int BusyTimeoutMilliseconds { get; set; }
}

public sealed class LoggingOptions
{
    public int RetainedFileCountLimit { get; set; }

    public long FileSizeLimitBytes { get; set; }
}

public sealed class SyncOptions
{
    public int WorkerCount { get; set; }

    public int RecoveryBatchSize { get; set; }
}
