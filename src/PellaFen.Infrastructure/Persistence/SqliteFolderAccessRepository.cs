using Microsoft.Data.Sqlite;
using PellaFen.Application.Persistence;
using PellaFen.Domain;

namespace PellaFen.Infrastructure.Persistence;

/// <summary>
/// The cached permission set of each restricted folder.
/// </summary>
public sealed class SqliteFolderAccessRepository : IFolderAccessRepository
{
    internal const string SelectColumns = """
SELECT PrincipalEmail, Role, ProviderPermissionId, VerifiedUtc, Id, RestrictedFolderId, RemoteFolderId,
       PrincipalType, PrincipalId, IsDirect, IsInherited, CreatedUtc, UpdatedUtc
FROM FolderAccess
""";

    private readonly SqliteConnectionFactory _connectionFactory;

    public SqliteFolderAccessRepository(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<IReadOnlyList<FolderPermission>> ListAsync(Guid restrictedFolderId, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await ListAsync(connection, restrictedFolderId, cancellationToken).ConfigureAwait(false);
    }

    public async Task ReplaceAsync(
        Guid restrictedFolderId,
        string remoteFolderId,
        IReadOnlyList<FolderPermission> permissions,
        DateTimeOffset utcNow,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM FolderAccess WHERE RestrictedFolderId = $folderId;";
            delete.Parameters.AddWithValue("$folderId", SqliteValue.Guid(restrictedFolderId));
            await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        foreach (var permission in permissions)
        {
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
INSERT INTO FolderAccess
    (Id, RestrictedFolderId, RemoteFolderId, PrincipalEmail, PrincipalType, PrincipalId, Role,
     ProviderPermissionId, IsDirect, IsInherited, VerifiedUtc, LastVerifiedUtc, CreatedUtc, UpdatedUtc)
VALUES
    ($id, $folderId, $remoteFolderId, $email, $principalType, $principalId, $role,
     $permissionId, $isDirect, $isInherited, $verifiedUtc, $verifiedUtc, $createdUtc, $updatedUtc);
""";
            insert.Parameters.AddWithValue("$id", SqliteValue.Guid(permission.Id == Guid.Empty ? Guid.NewGuid() : permission.Id));
            insert.Parameters.AddWithValue("$folderId", SqliteValue.Guid(restrictedFolderId));
            insert.Parameters.AddWithValue("$remoteFolderId", remoteFolderId);
            insert.Parameters.AddWithValue("$email", SqliteValue.NullableString(permission.PrincipalEmail));
            insert.Parameters.AddWithValue("$principalType", (int)permission.PrincipalType);
            insert.Parameters.AddWithValue("$principalId", SqliteValue.NullableString(permission.PrincipalId));
            insert.Parameters.AddWithValue("$role", (int)permission.Role);
            insert.Parameters.AddWithValue("$permissionId", SqliteValue.NullableString(permission.ProviderPermissionId));
            insert.Parameters.AddWithValue("$isDirect", permission.IsDirect);
            insert.Parameters.AddWithValue("$isInherited", permission.IsInherited);
            insert.Parameters.AddWithValue("$verifiedUtc", SqliteValue.DateTime(utcNow));
            insert.Parameters.AddWithValue("$createdUtc", SqliteValue.DateTime(permission.CreatedUtc == default ? utcNow : permission.CreatedUtc));
            insert.Parameters.AddWithValue("$updatedUtc", SqliteValue.DateTime(utcNow));
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        transaction.Commit();
    }

    /// <summary>
    /// Keeps the rows but dates their verification to the earliest time, so the next read finds
    /// them stale and reloads from the provider.
    /// </summary>
    public async Task InvalidateAsync(Guid restrictedFolderId, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "UPDATE FolderAccess SET VerifiedUtc = $stale WHERE RestrictedFolderId = $folderId;";
        command.Parameters.AddWithValue("$stale", SqliteValue.DateTime(DateTimeOffset.MinValue));
        command.Parameters.AddWithValue("$folderId", SqliteValue.Guid(restrictedFolderId));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<IReadOnlyList<FolderPermission>> ListAsync(SqliteConnection connection, Guid restrictedFolderId, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = SelectColumns + " WHERE RestrictedFolderId = $folderId ORDER BY PrincipalEmail, Id;";
        command.Parameters.AddWithValue("$folderId", SqliteValue.Guid(restrictedFolderId));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var permissions = new List<FolderPermission>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            permissions.Add(new FolderPermission(
                SqliteValue.ReadNullableString(reader, 0),
                (CloudPermissionRole)reader.GetInt32(1),
                SqliteValue.ReadNullableString(reader, 2)!,
                SqliteValue.ReadDateTime(reader, 3))
            {
                Id = SqliteValue.ReadGuid(reader, 4),
                RestrictedFolderId = SqliteValue.ReadGuid(reader, 5),
                RemoteFolderId = SqliteValue.ReadNullableString(reader, 6) ?? string.Empty,
                PrincipalType = (PermissionPrincipalType)reader.GetInt32(7),
                PrincipalId = SqliteValue.ReadNullableString(reader, 8),
                IsDirect = reader.GetBoolean(9),
                IsInherited = reader.GetBoolean(10),
                CreatedUtc = SqliteValue.ReadNullableDateTime(reader, 11) ?? default,
                UpdatedUtc = SqliteValue.ReadNullableDateTime(reader, 12) ?? default
            });
        }

        return permissions;
    }
}
