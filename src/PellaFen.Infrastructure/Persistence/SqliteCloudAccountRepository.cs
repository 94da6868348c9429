/*
 * Reads and writes cloud account rows in the Accounts table, opening a new connection from the
 * shared factory for every call. Both lookups select the same eight columns in the same order and
 * pass the current row to a shared mapper, returning null when no row matches. The save path
 * inserts a row or, when one with the same Id already exists, overwrites its changeable columns in
 * one statement, so callers need not check for existence first.
 */
using Microsoft.Data.Sqlite;
using PellaFen.Application.Persistence;
using PellaFen.Domain;

namespace PellaFen.Infrastructure.Persistence;

public sealed class SqliteCloudAccountRepository : ICloudAccountRepository
{
    private readonly SqliteConnectionFactory _connectionFactory;

    public SqliteCloudAccountRepository(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<CloudAccount?> GetAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT Id, Provider, SubjectId, DisplayName, Email, IsActive, CreatedUtc, UpdatedUtc
FROM Accounts
WHERE Id = $id;
""";
        command.Parameters.AddWithValue("$id", SqliteValue.Guid(id));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // Only the first row is read, and an unknown id yields null rather than an exception.
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            ? Map(reader)
            : null;
    }

    public async Task<CloudAccount?> GetByProviderSubjectAsync(
        string provider,
        string subjectId,
        CancellationToken cancellationToken)
    {
        // Null or blank provider and subject values throw before the database is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);

        await using var connection = await _connectionFactory.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT Id, Provider, SubjectId, DisplayName, Email, IsActive, CreatedUtc, UpdatedUtc
FROM Accounts
WHERE Provider = $provider AND SubjectId = $subjectId;
""";
        command.Parameters.AddWithValue("$provider", provider);
        command.Parameters.AddWithValue("$subjectId", subjectId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // If several rows share the provider and subject pair, only the first one the reader
        // returns is mapped.
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            ? Map(reader)
            : null;
    }

    public async Task UpsertAsync(CloudAccount account, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(account);

        await using var connection = await _connectionFactory.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The conflict clause updates every column except Id and CreatedUtc, so the creation time
        // from the first insert is kept: an account first saved with CreatedUtc T1 and re-saved
        // with T2 keeps T1, while UpdatedUtc takes the new value.
        command.CommandText = """
INSERT INTO Accounts
    (Id, Provider, SubjectId, DisplayName, Email, IsActive, CreatedUtc, UpdatedUtc)
VALUES
    ($id, $provider, $subjectId, $displayName, $email, $isActive, $createdUtc, $updatedUtc)
ON CONFLICT(Id) DO UPDATE SET
    Provider = excluded.Provider,
    SubjectId = excluded.SubjectId,
    DisplayName = excluded.DisplayName,
    Email = excluded.Email,
    IsActive = excluded.IsActive,
    UpdatedUtc = excluded.UpdatedUtc;
""";
        command.Parameters.AddWithValue("$id", SqliteValue.Guid(account.Id));
        command.Parameters.AddWithValue("$provider", account.Provider);
        command.Parameters.AddWithValue("$subjectId", account.SubjectId);
        command.Parameters.AddWithValue("$displayName", account.DisplayName);
        command.Parameters.AddWithValue("$email", SqliteValue.NullableString(account.Email));
        command.Parameters.AddWithValue("$isActive", account.IsActive);
        command.Parameters.AddWithValue("$createdUtc", SqliteValue.DateTime(account.CreatedUtc));
        command.Parameters.AddWithValue("$updatedUtc", SqliteValue.DateTime(account.UpdatedUtc));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads by ordinal, so the column order in both SELECT statements must match these positions:
    /// Id, Provider, SubjectId, DisplayName, Email, IsActive, CreatedUtc, UpdatedUtc. Only Email is
    /// read as nullable; the other text columns use GetString, which throws on a null value.
    /// </summary>
    private static CloudAccount Map(SqliteDataReader reader)
    {
        return new CloudAccount(
            SqliteValue.ReadGuid(reader, 0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            SqliteValue.ReadNullableString(reader, 4),
            reader.GetBoolean(5),
            SqliteValue.ReadDateTime(reader, 6),
            SqliteValue.ReadDateTime(reader, 7));
    }
}
