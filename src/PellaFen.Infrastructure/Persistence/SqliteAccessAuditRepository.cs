/*
 * Writes one access-audit entry per call as a single row insert, using a new connection from the
 * shared factory that is disposed before returning. The record's fields are bound as named
 * parameters: enums and the allowed flag become integers, and each optional value becomes a
 * database null when absent. Nothing is read back, so a failed insert shows up only as the
 * exception the command throws.
 */
using Microsoft.Data.Sqlite;
using PellaFen.Application.Persistence;
using PellaFen.Domain;

namespace PellaFen.Infrastructure.Persistence;

public sealed class SqliteAccessAuditRepository : IAccessAuditRepository
{
    private readonly SqliteConnectionFactory _connectionFactory;

    public SqliteAccessAuditRepository(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task AddAsync(AccessAuditRecord record, CancellationToken cancellationToken)
    {
        // A null record is rejected before any connection is opened.
        ArgumentNullException.ThrowIfNull(record);

        await using var connection = await _connectionFactory.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO AccessAuditLog
    (Id, AccountId, RemoteId, PrincipalSubjectId, Action, Allowed, Reason, OccurredUtc,
     FolderId, TargetEmail, OldRole, NewRole, ProviderPermissionId)
VALUES
    ($id, $accountId, $remoteId, $principalSubjectId, $action, $allowed, $reason,
     $occurredUtc, $folderId, $targetEmail, $oldRole, $newRole, $providerPermissionId);
""";
        command.Parameters.AddWithValue("$id", SqliteValue.Guid(record.Id));
        command.Parameters.AddWithValue("$accountId", SqliteValue.Guid(record.AccountId));
        command.Parameters.AddWithValue("$remoteId", record.RemoteId);
        command.Parameters.AddWithValue("$principalSubjectId", record.PrincipalSubjectId);
        // Action is stored by its underlying integer value, so renumbering the enum would change
        // the meaning of rows already written.
        command.Parameters.AddWithValue("$action", (int)record.Action);
        command.Parameters.AddWithValue("$allowed", record.Allowed ? 1 : 0);
        command.Parameters.AddWithValue("$reason", SqliteValue.NullableString(record.Reason));
        command.Parameters.AddWithValue("$occurredUtc", SqliteValue.DateTime(record.OccurredUtc));
        // The nullable folder id is unwrapped only when present; an absent id is written as
        // DBNull.
        command.Parameters.AddWithValue(
            "$folderId",
            record.FolderId is null ? DBNull.Value : SqliteValue.Guid(record.FolderId.Value));
        command.Parameters.AddWithValue("$targetEmail", SqliteValue.NullableString(record.TargetEmail));
        // Each role is cast to its integer value when set and written as DBNull otherwise, so
        // either side of a role change can be missing.
        command.Parameters.AddWithValue("$oldRole", record.OldRole is null ? DBNull.Value : (int)record.OldRole);
        command.Parameters.AddWithValue("$newRole", record.NewRole is null ? DBNull.Value : (int)record.NewRole);
        command.Parameters.AddWithValue(
            "$providerPermissionId",
            SqliteValue.NullableString(record.ProviderPermissionId));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
