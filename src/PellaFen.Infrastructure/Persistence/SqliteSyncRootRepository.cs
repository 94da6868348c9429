/*
 * Stores sync roots in the SyncRoots table using the same pattern as the item repository. Each
 * call opens its own connection, reads go through QueryAsync (which maps columns by position), and
 * UpsertAsync inserts or overwrites by Id. Listing and lookup by account and provider order by
 * CreatedUtc then Id, which is chronological because dates are stored as fixed-width UTC text.
 */
using Microsoft.Data.Sqlite;
using PellaFen.Application.Persistence;
using PellaFen.Domain;

namespace PellaFen.Infrastructure.Persistence;

public sealed class SqliteSyncRootRepository : ISyncRootRepository
{
    /// <summary>
    /// Column order fixes the ordinals 0 to 7 read in QueryAsync.
    /// </summary>
    private const string SelectColumns = """
SELECT Id, AccountId, Provider, LocalPath, RemoteRootId, IsEnabled, CreatedUtc, UpdatedUtc
FROM SyncRoots
""";

    private readonly SqliteConnectionFactory _connectionFactory;

    public SqliteSyncRootRepository(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<SyncRoot?> GetAsync(Guid id, CancellationToken cancellationToken) =>
        (await QueryAsync(SelectColumns + " WHERE Id = $id;", command => command.Parameters.AddWithValue("$id", SqliteValue.Guid(id)), cancellationToken)
            .ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// There are no parameters to bind, hence the empty callback. Ties on CreatedUtc fall back to
    /// Id, so the order is the same between calls.
    /// </summary>
    public Task<IReadOnlyList<SyncRoot>> ListEnabledAsync(CancellationToken cancellationToken) =>
        QueryAsync(SelectColumns + " WHERE IsEnabled = 1 ORDER BY CreatedUtc, Id;", _ => { }, cancellationToken);

    /// <summary>
    /// When an account and provider have several roots, the oldest is returned; null when there are
    /// none.
    /// </summary>
    public async Task<SyncRoot?> GetByAccountProviderAsync(Guid accountId, string provider, CancellationToken cancellationToken) =>
        (await QueryAsync(
            SelectColumns + " WHERE AccountId = $accountId AND Provider = $provider ORDER BY CreatedUtc, Id LIMIT 1;",
            command =>
            {
                command.Parameters.AddWithValue("$accountId", SqliteValue.Guid(accountId));
                command.Parameters.AddWithValue("$provider", provider);
            },
            cancellationToken).ConfigureAwait(false)).FirstOrDefault();

    public async Task UpsertAsync(SyncRoot syncRoot, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(syncRoot);

        await using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // CreatedUtc is left out of the update, so the first stored creation time survives later
        // upserts.
        command.CommandText = """
INSERT INTO SyncRoots (Id, AccountId, Provider, LocalPath, RemoteRootId, IsEnabled, CreatedUtc, UpdatedUtc)
VALUES ($id, $accountId, $provider, $localPath, $remoteRootId, $isEnabled, $createdUtc, $updatedUtc)
ON CONFLICT(Id) DO UPDATE SET
    AccountId = excluded.AccountId,
    Provider = excluded.Provider,
    LocalPath = excluded.LocalPath,
    RemoteRootId = excluded.RemoteRootId,
    IsEnabled = excluded.IsEnabled,
    UpdatedUtc = excluded.UpdatedUtc;
""";
        command.Parameters.AddWithValue("$id", SqliteValue.Guid(syncRoot.Id));
        command.Parameters.AddWithValue("$accountId", SqliteValue.Guid(syncRoot.AccountId));
        command.Parameters.AddWithValue("$provider", syncRoot.Provider);
        command.Parameters.AddWithValue("$localPath", syncRoot.LocalPath);
        // The column is NOT NULL; a root without a remote root id is stored with an empty one.
        command.Parameters.AddWithValue("$remoteRootId", syncRoot.RemoteRootId ?? string.Empty);
        // The bool is stored as an integer and read back with GetBoolean; ListEnabledAsync relies
        // on enabled rows holding 1.
        command.Parameters.AddWithValue("$isEnabled", syncRoot.IsEnabled);
        command.Parameters.AddWithValue("$createdUtc", SqliteValue.DateTime(syncRoot.CreatedUtc));
        command.Parameters.AddWithValue("$updatedUtc", SqliteValue.DateTime(syncRoot.UpdatedUtc));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Materializes every row before the connection closes, and returns an empty list when nothing
    /// matches.
    /// </summary>
    private async Task<IReadOnlyList<SyncRoot>> QueryAsync(string sql, Action<SqliteCommand> bind, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        bind(command);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var roots = new List<SyncRoot>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // RemoteRootId is read with GetString, so a root saved with a null remote root id
            // comes back with an empty string rather than null.
            roots.Add(new SyncRoot(
                SqliteValue.ReadGuid(reader, 0),
                SqliteValue.ReadGuid(reader, 1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetBoolean(5),
                SqliteValue.ReadDateTime(reader, 6),
                SqliteValue.ReadDateTime(reader, 7)));
        }

        return roots;
    }
}
