using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using PellaFen.Application.SystemServices;
using PellaFen.Infrastructure.Configuration;

namespace PellaFen.Infrastructure.Persistence;

public sealed class SqliteConnectionFactory
{
    private readonly IAppDataPaths _paths;
    private readonly IOptions<PellaFenOptions> _options;

    public SqliteConnectionFactory(
        IAppDataPaths paths,
        IOptions<PellaFenOptions> options)
    {
        _paths = paths;
        _options = options;
    }

    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        _paths.EnsureCreated();
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _paths.DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = $"""
PRAGMA foreign_keys = ON;
PRAGMA journal_mode = WAL;
PRAGMA synchronous = NORMAL;
PRAGMA busy_timeout = {_options.Value.Database.BusyTimeoutMilliseconds};
""";
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
