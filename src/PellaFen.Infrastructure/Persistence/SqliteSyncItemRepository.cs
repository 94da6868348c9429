/*
 * Stores sync items in the Items table of a SQLite database, opening a new connection from the
 * factory for each call. Every read goes through QueryAsync, which binds parameters through a
 * callback and maps each row by column position, so SelectColumns and the reader ordinals must
 * stay in the same order. The relative-path lookup and the subtree delete and move load every item
 * of the account into memory and match paths with SqliteValue.IsSameOrUnder. The subtree methods
 * then write each matched row by Id inside a single transaction, while UpsertAsync inserts or
 * overwrites one whole item keyed by Id.
 */
using Microsoft.Data.Sqlite;
using PellaFen.Application.Persistence;
using PellaFen.Domain;

namespace PellaFen.Infrastructure.Persistence;

public sealed class SqliteSyncItemRepository : ISyncItemRepository
{
    /// <summary>
    /// Column list shared by every query. QueryAsync reads these columns by ordinals 0 to 17, so
    /// adding or reordering a column here needs the same change in the reader mapping.
    /// </summary>
    private const string SelectColumns = """
SELECT Id, AccountId, Provider, RemoteId, RemoteParentId, RelativePath, Name, ItemType, LogicalSize,
       RemoteETag, RemoteVersion, RemoteModifiedUtc, LocalModifiedUtc, PlaceholderState, PinState,
       InSyncState, CreatedUtc, UpdatedUtc
FROM Items
""";

    private readonly SqliteConnectionFactory _connectionFactory;

    public SqliteSyncItemRepository(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Returns null when no row matches. There is no ORDER BY, so when several rows share the
    /// account, provider and remote id, the one returned is whichever SQLite yields first.
    /// </summary>
    public async Task<SyncItem?> GetByRemoteIdAsync(Guid accountId, string provider, string remoteId, CancellationToken cancellationToken) =>
        (await QueryAsync(
            SelectColumns + " WHERE AccountId = $accountId AND Provider = $provider AND RemoteId = $remoteId;",
            command =>
            {
                // Ids are bound as hyphenated text through SqliteValue.Guid, the same form
                // UpsertAsync writes, so the text comparison in WHERE lines up.
                command.Parameters.AddWithValue("$accountId", SqliteValue.Guid(accountId));
                command.Parameters.AddWithValue("$provider", provider);
                command.Parameters.AddWithValue("$remoteId", remoteId);
            },
            cancellationToken).ConfigureAwait(false)).FirstOrDefault();

    public async Task<SyncItem?> GetAsync(Guid id, CancellationToken cancellationToken) =>
        (await QueryAsync(SelectColumns + " WHERE Id = $id;", command => command.Parameters.AddWithValue("$id", SqliteValue.Guid(id)), cancellationToken)
            .ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Compared without case, as Windows compares paths.
    /// </summary>
    public async Task<SyncItem?> GetByRelativePathAsync(Guid accountId, string relativePath, CancellationToken cancellationToken) =>
        (await ListByAccountAsync(accountId, cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(item => string.Equals(item.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rows come back ordered by RelativePath as the database compares it. That order can differ
    /// from the case-insensitive path matching used elsewhere in this class.
    /// </summary>
    public Task<IReadOnlyList<SyncItem>> ListByAccountProviderAsync(Guid accountId, string provider, CancellationToken cancellationToken) =>
        QueryAsync(
            SelectColumns + " WHERE AccountId = $accountId AND Provider = $provider ORDER BY RelativePath;",
            command =>
            {
                command.Parameters.AddWithValue("$accountId", SqliteValue.Guid(accountId));
                command.Parameters.AddWithValue("$provider", provider);
            },
            cancellationToken);

    public async Task UpsertAsync(SyncItem item, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);

        await using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // On conflict, every column except Id and CreatedUtc is overwritten. Saving an item again
        // therefore keeps the creation time first stored, even if item.CreatedUtc differs.
        command.CommandText = """
INSERT INTO Items
    (Id, AccountId, Provider, RemoteId, RemoteParentId, RelativePath, Name, ItemType, LogicalSize,
     RemoteETag, RemoteVersion, RemoteModifiedUtc, LocalModifiedUtc, PlaceholderState, PinState,
     InSyncState, CreatedUtc, UpdatedUtc)
VALUES
    ($id, $accountId, $provider, $remoteId, $remoteParentId, $relativePath, $name, $itemType, $logicalSize,
     $remoteETag, $remoteVersion, $remoteModifiedUtc, $localModifiedUtc, $placeholderState, $pinState,
     $inSyncState, $createdUtc, $updatedUtc)
ON CONFLICT(Id) DO UPDATE SET
    AccountId = excluded.AccountId,
    Provider = excluded.Provider,
    RemoteId = excluded.RemoteId,
    RemoteParentId = excluded.RemoteParentId,
    RelativePath = excluded.RelativePath,
    Name = excluded.Name,
    ItemType = excluded.ItemType,
    LogicalSize = excluded.LogicalSize,
    RemoteETag = excluded.RemoteETag,
    RemoteVersion = excluded.RemoteVersion,
    RemoteModifiedUtc = excluded.RemoteModifiedUtc,
    LocalModifiedUtc = excluded.LocalModifiedUtc,
    PlaceholderState = excluded.PlaceholderState,
    PinState = excluded.PinState,
    InSyncState = excluded.InSyncState,
    UpdatedUtc = excluded.UpdatedUtc;
""";
        command.Parameters.AddWithValue("$id", SqliteValue.Guid(item.Id));
        command.Parameters.AddWithValue("$accountId", SqliteValue.Guid(item.AccountId));
        command.Parameters.AddWithValue("$provider", item.Provider);
        command.Parameters.AddWithValue("$remoteId", item.RemoteId);
        // Optional fields go through SqliteValue helpers that turn null into DBNull.Value. They
        // are stored as SQL NULL and read back as null by QueryAsync.
        command.Parameters.AddWithValue("$remoteParentId", SqliteValue.NullableString(item.RemoteParentId));
        command.Parameters.AddWithValue("$relativePath", item.RelativePath);
        command.Parameters.AddWithValue("$name", item.Name);
        // Enums are stored as their integer values and cast back in QueryAsync, so renumbering an
        // enum member changes the meaning of rows already stored.
        command.Parameters.AddWithValue("$itemType", (int)item.ItemType);
        command.Parameters.AddWithValue("$logicalSize", item.LogicalSize);
        command.Parameters.AddWithValue("$remoteETag", SqliteValue.NullableString(item.RemoteETag));
        command.Parameters.AddWithValue("$remoteVersion", SqliteValue.NullableString(item.RemoteVersion));
        command.Parameters.AddWithValue("$remoteModifiedUtc", SqliteValue.NullableDateTime(item.RemoteModifiedUtc));
        command.Parameters.AddWithValue("$localModifiedUtc", SqliteValue.NullableDateTime(item.LocalModifiedUtc));
        command.Parameters.AddWithValue("$placeholderState", (int)item.PlaceholderState);
        command.Parameters.AddWithValue("$pinState", (int)item.PinState);
        command.Parameters.AddWithValue("$inSyncState", (int)item.InSyncState);
        // Both timestamps are bound, but CreatedUtc only takes effect when the row is new.
        command.Parameters.AddWithValue("$createdUtc", SqliteValue.DateTime(item.CreatedUtc));
        command.Parameters.AddWithValue("$updatedUtc", SqliteValue.DateTime(item.UpdatedUtc));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes only the row with this Id; items under it stay, unlike with DeleteSubtreeAsync. An
    /// id that is not stored affects no rows.
    /// </summary>
    public async Task DeleteAsync(Guid itemId, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM Items WHERE Id = $id;";
        command.Parameters.AddWithValue("$id", SqliteValue.Guid(itemId));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes the item at relativePath and every item under it; siblings that only share a name
    /// prefix are left alone.
    /// </summary>
    public async Task DeleteSubtreeAsync(Guid accountId, string relativePath, CancellationToken cancellationToken)
    {
        // Matching runs in memory over every item of the account, across all providers, ignoring
        // case. For root "Docs" it picks "Docs" and "Docs" plus separator plus "a.txt", but not
        // "Docs2".
        var subtree = (await ListByAccountAsync(accountId, cancellationToken).ConfigureAwait(false))
            .Where(item => SqliteValue.IsSameOrUnder(item.RelativePath, relativePath))
            .ToArray();
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // All deletes share one transaction. If any delete throws, the uncommitted transaction is
        // disposed and every delete in it is rolled back.
        await using var transaction = connection.BeginTransaction();
        foreach (var item in subtree)
        {
            await using var command = connection.CreateCommand();
            // Microsoft.Data.Sqlite rejects a command on a connection with a pending transaction
            // unless the command's Transaction is set, so each command is enlisted explicitly.
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM Items WHERE Id = $id;";
            command.Parameters.AddWithValue("$id", SqliteValue.Guid(item.Id));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        transaction.Commit();
    }

    /// <summary>
    /// Rewrites the path prefix of the item at currentRelativePath and of every item under it, in
    /// one transaction; the moved root also takes the new name.
    /// </summary>
    public async Task MoveSubtreeAsync(Guid accountId, string currentRelativePath, string newRelativePath, DateTimeOffset updatedUtc, CancellationToken cancellationToken)
    {
        // Selects the moved root and its descendants the same way DeleteSubtreeAsync does, before
        // the transaction opens.
        var subtree = (await ListByAccountAsync(accountId, cancellationToken).ConfigureAwait(false))
            .Where(item => SqliteValue.IsSameOrUnder(item.RelativePath, currentRelativePath))
            .ToArray();
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        foreach (var item in subtree)
        {
            // A matched path with the same length as currentRelativePath can only be the root
            // itself, because descendants are longer by at least the separator.
            var isRoot = item.RelativePath.Length == currentRelativePath.Length;
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE Items SET RelativePath = $path, Name = $name, UpdatedUtc = $updatedUtc WHERE Id = $id;";
            // The first currentRelativePath.Length characters are replaced by newRelativePath and
            // the rest is kept. For example, moving "Docs" to "Work\Docs" turns "Docs\Notes\a.txt"
            // into "Work\Docs\Notes\a.txt". Because the slice is by length, a stored prefix that
            // differs only in case is replaced too.
            command.Parameters.AddWithValue("$path", newRelativePath + item.RelativePath[currentRelativePath.Length..]);
            // Only the root is renamed, to the last segment of the new path; descendant names stay
            // as they are.
            command.Parameters.AddWithValue("$name", isRoot ? Path.GetFileName(newRelativePath) : item.Name);
            command.Parameters.AddWithValue("$updatedUtc", SqliteValue.DateTime(updatedUtc));
            command.Parameters.AddWithValue("$id", SqliteValue.Guid(item.Id));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Commit makes all path rewrites visible together. If an exception occurs before it, the
        // rows keep their old paths.
        transaction.Commit();
    }

    /// <summary>
    /// Returns every item of the account regardless of provider, in no set order; used by the
    /// in-memory path matching.
    /// </summary>
    private Task<IReadOnlyList<SyncItem>> ListByAccountAsync(Guid accountId, CancellationToken cancellationToken) =>
        QueryAsync(
            SelectColumns + " WHERE AccountId = $accountId;",
            command => command.Parameters.AddWithValue("$accountId", SqliteValue.Guid(accountId)),
            cancellationToken);

    /// <summary>
    /// Opens its own connection and collects all rows into a list before returning, so callers get
    /// materialized items after the reader and connection are closed. Returns an empty list when
    /// nothing matches.
    /// </summary>
    private async Task<IReadOnlyList<SyncItem>> QueryAsync(string sql, Action<SqliteCommand> bind, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // The callback must add a value for each placeholder in sql; a placeholder left unbound
        // fails when the command runs.
        bind(command);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var items = new List<SyncItem>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Ordinal n is the nth column of SelectColumns. Nullable columns are read through
            // SqliteValue so that NULL becomes null.
            items.Add(new SyncItem(
                SqliteValue.ReadGuid(reader, 0),
                SqliteValue.ReadGuid(reader, 1),
                reader.GetString(2),
                reader.GetString(3),
                SqliteValue.ReadNullableString(reader, 4),
                reader.GetString(5),
                reader.GetString(6),
                (CloudItemType)reader.GetInt32(7),
                reader.GetInt64(8),
                SqliteValue.ReadNullableString(reader, 9),
                SqliteValue.ReadNullableString(reader, 10),
                SqliteValue.ReadNullableDateTime(reader, 11),
                SqliteValue.ReadNullableDateTime(reader, 12),
                (PlaceholderState)reader.GetInt32(13),
                (PinState)reader.GetInt32(14),
                (InSyncState)reader.GetInt32(15),
                SqliteValue.ReadDateTime(reader, 16),
                SqliteValue.ReadDateTime(reader, 17)));
        }

        return items;
    }
}
