using PellaFen.Application.Persistence;
using PellaFen.Domain;

namespace PellaFen.Infrastructure.Persistence;

public sealed class SqliteSyncConflictRepository : ISyncConflictRepository
{
    private readonly SqliteConnectionFactory _connectionFactory;

    public SqliteSyncConflictRepository(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task AddAsync(SyncConflict conflict, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(conflict);
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO SyncConflicts (Id, ItemId, ConflictType, Resolution, LocalPath, RemoteId, DetectedUtc, ResolvedUtc)
VALUES ($id, $itemId, $conflictType, $resolution, $localPath, $remoteId, $detectedUtc, $resolvedUtc);
""";
        command.Parameters.AddWithValue("$id", SqliteValue.Guid(conflict.Id));
        command.Parameters.AddWithValue("$itemId", SqliteValue.Guid(conflict.ItemId));
        command.Parameters.AddWithValue("$conflictType", (int)conflict.ConflictType);
        command.Parameters.AddWithValue("$resolution", (int)conflict.Resolution);
        command.Parameters.AddWithValue("$localPath", conflict.LocalPath);
        command.Parameters.AddWithValue("$remoteId", conflict.RemoteId);
        command.Parameters.AddWithValue("$detectedUtc", SqliteValue.DateTime(conflict.DetectedUtc));
        command.Parameters.AddWithValue("$resolvedUtc", SqliteValue.NullableDateTime(conflict.ResolvedUtc));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The account's conflicts still marked Unresolved, oldest first.
    /// </summary>
    public async Task<IReadOnlyList<SyncConflict>> ListUnresolvedAsync(Guid accountId, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT c.Id, c.ItemId, c.ConflictType, c.Resolution, c.LocalPath, c.RemoteId, c.DetectedUtc, c.ResolvedUtc
FROM SyncConflicts c
JOIN Items i ON i.Id = c.ItemId
WHERE i.AccountId = $accountId AND c.Resolution = $unresolved
ORDER BY c.DetectedUtc, c.Id;
""";
        command.Parameters.AddWithValue("$accountId", SqliteValue.Guid(accountId));
        command.Parameters.AddWithValue("$unresolved", (int)ConflictResolution.Unresolved);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var conflicts = new List<SyncConflict>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            conflicts.Add(new SyncConflict(
                SqliteValue.ReadGuid(reader, 0),
                SqliteValue.ReadGuid(reader, 1),
                (SyncConflictType)reader.GetInt32(2),
                (ConflictResolution)reader.GetInt32(3),
                reader.GetString(4),
                reader.GetString(5),
                SqliteValue.ReadDateTime(reader, 6),
                SqliteValue.ReadNullableDateTime(reader, 7)));
        }

        return conflicts;
    }

    public async Task ResolveAsync(Guid conflictId, ConflictResolution resolution, DateTimeOffset resolvedUtc, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "UPDATE SyncConflicts SET Resolution = $resolution, ResolvedUtc = $resolvedUtc WHERE Id = $id;";
        command.Parameters.AddWithValue("$resolution", (int)resolution);
        command.Parameters.AddWithValue("$resolvedUtc", SqliteValue.DateTime(resolvedUtc));
        command.Parameters.AddWithValue("$id", SqliteValue.Guid(conflictId));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
