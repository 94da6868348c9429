/*
 * Brings a SQLite database up to the latest schema by running an ordered list of SQL scripts and
 * recording each applied version in a SchemaMigrations table. MigrateAsync opens a connection,
 * makes sure the tracking table exists, and reads the highest recorded version. It then runs every
 * migration with a higher version, each in its own transaction together with the insert of its
 * version row, and logs after each commit. A failure rolls back only that migration and rethrows,
 * so earlier migrations stay committed and the next run resumes from the last recorded version.
 */
using System.Globalization;
using PellaFen.Application.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace PellaFen.Infrastructure.Persistence;

public sealed class SqliteDatabaseMigrator : IDatabaseMigrator
{
    /// <summary>
    /// Cached logging delegate at Information level with event id 1101. It is invoked only after a
    /// migration's transaction has committed, and always with a null exception.
    /// </summary>
    private static readonly Action<ILogger, int, string, Exception?> MigrationApplied =
        LoggerMessage.Define<int, string>(
            LogLevel.Information,
            new EventId(1101, nameof(MigrationApplied)),
            "Applied database migration {MigrationVersion} {MigrationName}");

    /// <summary>
    /// Version 1 creates every base table and index in one script. Identifiers and timestamps are
    /// stored as TEXT and flags as INTEGER. Child tables either cascade deletes from Accounts,
    /// Items or RestrictedFolders, or set their ItemId to null so that job, transfer and history
    /// rows outlive the item.
    /// </summary>
    private const string InitialSchemaSql = """
CREATE TABLE Accounts (
    Id TEXT NOT NULL PRIMARY KEY,
    Provider TEXT NOT NULL,
    SubjectId TEXT NOT NULL,
    DisplayName TEXT NOT NULL,
    Email TEXT NULL,
    IsActive INTEGER NOT NULL,
    CreatedUtc TEXT NOT NULL,
    UpdatedUtc TEXT NOT NULL,
    UNIQUE (Provider, SubjectId)
);

CREATE TABLE SyncRoots (
    Id TEXT NOT NULL PRIMARY KEY,
    AccountId TEXT NOT NULL,
    Provider TEXT NOT NULL,
    LocalPath TEXT NOT NULL,
    RemoteRootId TEXT NOT NULL,
    IsEnabled INTEGER NOT NULL,
    CreatedUtc TEXT NOT NULL,
    UpdatedUtc TEXT NOT NULL,
    FOREIGN KEY (AccountId) REFERENCES Accounts(Id) ON DELETE CASCADE,
    UNIQUE (LocalPath)
);

CREATE TABLE Items (
    Id TEXT NOT NULL PRIMARY KEY,
    AccountId TEXT NOT NULL,
    Provider TEXT NOT NULL,
    RemoteId TEXT NOT NULL,
    RemoteParentId TEXT NULL,
    RelativePath TEXT NOT NULL,
    Name TEXT NOT NULL,
    ItemType INTEGER NOT NULL,
    LogicalSize INTEGER NOT NULL CHECK (LogicalSize >= 0),
    RemoteETag TEXT NULL,
    RemoteVersion TEXT NULL,
    RemoteModifiedUtc TEXT NULL,
    LocalModifiedUtc TEXT NULL,
    PlaceholderState INTEGER NOT NULL,
    PinState INTEGER NOT NULL,
    InSyncState INTEGER NOT NULL,
    CreatedUtc TEXT NOT NULL,
    UpdatedUtc TEXT NOT NULL,
    FOREIGN KEY (AccountId) REFERENCES Accounts(Id) ON DELETE CASCADE,
    UNIQUE (AccountId, Provider, RemoteId),
    UNIQUE (AccountId, RelativePath)
);

CREATE TABLE ProviderState (
    AccountId TEXT NOT NULL,
    Provider TEXT NOT NULL,
    StateKey TEXT NOT NULL,
    StateValue TEXT NULL,
    UpdatedUtc TEXT NOT NULL,
    PRIMARY KEY (AccountId, Provider, StateKey),
    FOREIGN KEY (AccountId) REFERENCES Accounts(Id) ON DELETE CASCADE
);

CREATE TABLE SyncJobs (
    Id TEXT NOT NULL PRIMARY KEY,
    ItemId TEXT NULL,
    AccountId TEXT NULL,
    Operation INTEGER NOT NULL,
    Status INTEGER NOT NULL,
    PayloadJson TEXT NULL,
    AttemptCount INTEGER NOT NULL DEFAULT 0,
    NextAttemptUtc TEXT NULL,
    LastError TEXT NULL,
    CreatedUtc TEXT NOT NULL,
    UpdatedUtc TEXT NOT NULL,
    FOREIGN KEY (ItemId) REFERENCES Items(Id) ON DELETE SET NULL,
    FOREIGN KEY (AccountId) REFERENCES Accounts(Id) ON DELETE CASCADE
);

CREATE TABLE SyncConflicts (
    Id TEXT NOT NULL PRIMARY KEY,
    ItemId TEXT NOT NULL,
    ConflictType INTEGER NOT NULL,
    Resolution INTEGER NOT NULL,
    LocalPath TEXT NOT NULL,
    RemoteId TEXT NOT NULL,
    DetectedUtc TEXT NOT NULL,
    ResolvedUtc TEXT NULL,
    FOREIGN KEY (ItemId) REFERENCES Items(Id) ON DELETE CASCADE
);

CREATE TABLE TransferSessions (
    Id TEXT NOT NULL PRIMARY KEY,
    ItemId TEXT NULL,
    Operation INTEGER NOT NULL,
    BytesTransferred INTEGER NOT NULL DEFAULT 0,
    TotalBytes INTEGER NULL,
    ProviderSessionId TEXT NULL,
    Status INTEGER NOT NULL,
    CreatedUtc TEXT NOT NULL,
    UpdatedUtc TEXT NOT NULL,
    FOREIGN KEY (ItemId) REFERENCES Items(Id) ON DELETE SET NULL
);

CREATE TABLE Settings (
    Key TEXT NOT NULL PRIMARY KEY,
    Value TEXT NOT NULL,
    UpdatedUtc TEXT NOT NULL
);

CREATE TABLE SyncHistory (
    Id TEXT NOT NULL PRIMARY KEY,
    ItemId TEXT NULL,
    Operation INTEGER NOT NULL,
    Result INTEGER NOT NULL,
    SafeMessage TEXT NULL,
    StartedUtc TEXT NOT NULL,
    CompletedUtc TEXT NULL,
    FOREIGN KEY (ItemId) REFERENCES Items(Id) ON DELETE SET NULL
);

CREATE TABLE RestrictedFolders (
    Id TEXT NOT NULL PRIMARY KEY,
    AccountId TEXT NOT NULL,
    Provider TEXT NOT NULL,
    RemoteId TEXT NOT NULL,
    Name TEXT NOT NULL,
    FolderType INTEGER NOT NULL,
    OwnerSubjectId TEXT NOT NULL,
    CreatedUtc TEXT NOT NULL,
    UpdatedUtc TEXT NOT NULL,
    FOREIGN KEY (AccountId) REFERENCES Accounts(Id) ON DELETE CASCADE,
    UNIQUE (AccountId, Provider, RemoteId)
);

CREATE TABLE FolderAccess (
    RestrictedFolderId TEXT NOT NULL,
    PrincipalEmail TEXT NOT NULL,
    Role INTEGER NOT NULL,
    ProviderPermissionId TEXT NULL,
    VerifiedUtc TEXT NOT NULL,
    PRIMARY KEY (RestrictedFolderId, PrincipalEmail),
    FOREIGN KEY (RestrictedFolderId) REFERENCES RestrictedFolders(Id) ON DELETE CASCADE
);

CREATE TABLE AccessAuditLog (
    Id TEXT NOT NULL PRIMARY KEY,
    AccountId TEXT NOT NULL,
    RemoteId TEXT NOT NULL,
    PrincipalSubjectId TEXT NOT NULL,
    Action INTEGER NOT NULL,
    Allowed INTEGER NOT NULL,
    Reason TEXT NULL,
    OccurredUtc TEXT NOT NULL,
    FOREIGN KEY (AccountId) REFERENCES Accounts(Id) ON DELETE CASCADE
);

CREATE INDEX IX_Accounts_Provider ON Accounts (Provider);
CREATE INDEX IX_SyncRoots_AccountId ON SyncRoots (AccountId);
CREATE INDEX IX_Items_AccountId ON Items (AccountId);
CREATE INDEX IX_Items_RemoteId ON Items (RemoteId);
CREATE INDEX IX_Items_RemoteParentId ON Items (RemoteParentId);
CREATE INDEX IX_Items_RelativePath ON Items (RelativePath);
CREATE INDEX IX_Items_PlaceholderState ON Items (PlaceholderState);
CREATE INDEX IX_SyncJobs_Status_NextAttemptUtc ON SyncJobs (Status, NextAttemptUtc);
CREATE INDEX IX_SyncJobs_AccountId ON SyncJobs (AccountId);
CREATE INDEX IX_SyncConflicts_ItemId ON SyncConflicts (ItemId);
CREATE INDEX IX_RestrictedFolders_AccountId ON RestrictedFolders (AccountId);
CREATE INDEX IX_AccessAuditLog_AccountId_RemoteId ON AccessAuditLog (AccountId, RemoteId);
""";

    /// <summary>
    /// Version 2 must cancel duplicates before building the unique partial index, because the index
    /// creation fails if duplicate active rows already exist. Ranking by CreatedUtc, then Id, keeps
    /// the earliest job in each (ItemId, Operation) group. For example, three jobs with status 0, 1
    /// or 2 for the same item and operation, created at t1, t2 and t3, get ranks 1, 2 and 3. The
    /// jobs created at t2 and t3 are set to status 5. Rows with a null ItemId are excluded from
    /// both steps, so any number of them may stay active.
    /// </summary>
    private const string ActiveJobUniquenessSql = """
WITH RankedActiveJobs AS (
    SELECT Id,
           ROW_NUMBER() OVER (
               PARTITION BY ItemId, Operation
               ORDER BY CreatedUtc, Id
           ) AS DuplicateRank
    FROM SyncJobs
    WHERE ItemId IS NOT NULL AND Status IN (0, 1, 2)
)
UPDATE SyncJobs
SET Status = 5,
    LastError = 'Cancelled duplicate active job during migration.',
    UpdatedUtc = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
WHERE Id IN (
    SELECT Id FROM RankedActiveJobs WHERE DuplicateRank > 1
);

CREATE UNIQUE INDEX IX_SyncJobs_ActiveItemOperation
ON SyncJobs (ItemId, Operation)
WHERE ItemId IS NOT NULL AND Status IN (0, 1, 2);
""";

    /// <summary>
    /// Version 3 widens the folder ACL cache in place. Every added column is either nullable or has
    /// a default, so existing rows stay valid. The UPDATE backfills old FolderAccess rows: each
    /// gets a 32-character lowercase hex Id from 16 random bytes, the RemoteId of its owning
    /// folder, and VerifiedUtc copied into all three new timestamps. The unique Id index is
    /// partial, so rows that still have no Id do not collide.
    /// </summary>
    private const string AccessControlSql = """
ALTER TABLE RestrictedFolders ADD COLUMN ItemId TEXT NULL;
ALTER TABLE RestrictedFolders ADD COLUMN InheritedPermissionsDisabled INTEGER NOT NULL DEFAULT 0;

ALTER TABLE FolderAccess ADD COLUMN Id TEXT NULL;
ALTER TABLE FolderAccess ADD COLUMN RemoteFolderId TEXT NULL;
ALTER TABLE FolderAccess ADD COLUMN PrincipalType INTEGER NOT NULL DEFAULT 0;
ALTER TABLE FolderAccess ADD COLUMN PrincipalId TEXT NULL;
ALTER TABLE FolderAccess ADD COLUMN IsDirect INTEGER NOT NULL DEFAULT 1;
ALTER TABLE FolderAccess ADD COLUMN IsInherited INTEGER NOT NULL DEFAULT 0;
ALTER TABLE FolderAccess ADD COLUMN CreatedUtc TEXT NULL;
ALTER TABLE FolderAccess ADD COLUMN UpdatedUtc TEXT NULL;
ALTER TABLE FolderAccess ADD COLUMN LastVerifiedUtc TEXT NULL;

UPDATE FolderAccess
SET Id = lower(hex(randomblob(16))),
    RemoteFolderId = (
        SELECT RemoteId FROM RestrictedFolders
        WHERE RestrictedFolders.Id = FolderAccess.RestrictedFolderId
    ),
    CreatedUtc = VerifiedUtc,
    UpdatedUtc = VerifiedUtc,
    LastVerifiedUtc = VerifiedUtc
WHERE Id IS NULL;

ALTER TABLE AccessAuditLog ADD COLUMN FolderId TEXT NULL;
ALTER TABLE AccessAuditLog ADD COLUMN TargetEmail TEXT NULL;
ALTER TABLE AccessAuditLog ADD COLUMN OldRole INTEGER NULL;
ALTER TABLE AccessAuditLog ADD COLUMN NewRole INTEGER NULL;
ALTER TABLE AccessAuditLog ADD COLUMN ProviderPermissionId TEXT NULL;

CREATE UNIQUE INDEX IX_FolderAccess_Id ON FolderAccess (Id) WHERE Id IS NOT NULL;
CREATE INDEX IX_FolderAccess_RemoteFolderId ON FolderAccess (RemoteFolderId);
CREATE INDEX IX_FolderAccess_LastVerifiedUtc ON FolderAccess (LastVerifiedUtc);
CREATE INDEX IX_RestrictedFolders_ItemId ON RestrictedFolders (ItemId);
""";

    /// <summary>
    /// Permissions granted to a domain or to anyone have no e-mail address, so the access cache is
    /// rebuilt keyed by its own Id with a nullable PrincipalEmail; rows carry over unchanged.
    /// </summary>
    private const string EmaillessPermissionsSql = """
CREATE TABLE FolderAccessByPermission (
    Id TEXT NOT NULL PRIMARY KEY,
    RestrictedFolderId TEXT NOT NULL,
    RemoteFolderId TEXT NULL,
    PrincipalEmail TEXT NULL,
    PrincipalType INTEGER NOT NULL DEFAULT 0,
    PrincipalId TEXT NULL,
    Role INTEGER NOT NULL,
    ProviderPermissionId TEXT NULL,
    IsDirect INTEGER NOT NULL DEFAULT 1,
    IsInherited INTEGER NOT NULL DEFAULT 0,
    VerifiedUtc TEXT NOT NULL,
    LastVerifiedUtc TEXT NULL,
    CreatedUtc TEXT NULL,
    UpdatedUtc TEXT NULL,
    FOREIGN KEY (RestrictedFolderId) REFERENCES RestrictedFolders(Id) ON DELETE CASCADE
);

INSERT INTO FolderAccessByPermission
    (Id, RestrictedFolderId, RemoteFolderId, PrincipalEmail, PrincipalType, PrincipalId, Role,
     ProviderPermissionId, IsDirect, IsInherited, VerifiedUtc, LastVerifiedUtc, CreatedUtc, UpdatedUtc)
SELECT COALESCE(Id, lower(hex(randomblob(16)))), RestrictedFolderId, RemoteFolderId, PrincipalEmail,
       PrincipalType, PrincipalId, Role, ProviderPermissionId, IsDirect, IsInherited, VerifiedUtc,
       LastVerifiedUtc, CreatedUtc, UpdatedUtc
FROM FolderAccess;

DROP TABLE FolderAccess;
ALTER TABLE FolderAccessByPermission RENAME TO FolderAccess;

CREATE INDEX IX_FolderAccess_RestrictedFolderId ON FolderAccess (RestrictedFolderId);
CREATE INDEX IX_FolderAccess_RemoteFolderId ON FolderAccess (RemoteFolderId);
CREATE INDEX IX_FolderAccess_LastVerifiedUtc ON FolderAccess (LastVerifiedUtc);
""";

    private readonly SqliteConnectionFactory _connectionFactory;
    private readonly ILogger<SqliteDatabaseMigrator> _logger;
    /// <summary>
    /// Run order is array order, and versions must be unique and ascending. Only versions above the
    /// stored maximum are run, so editing an entry already applied has no effect on existing
    /// databases, and new work needs a new, higher version appended. Version 4 rebuilds
    /// FolderAccess by copy, drop and rename to change its primary key. COALESCE gives any row
    /// still lacking an Id a fresh random one, and its indexes are recreated because dropping the
    /// old table removes them.
    /// </summary>
    private static readonly Migration[] Migrations =
    [
        new(1, "Initial foundation schema", InitialSchemaSql),
        new(2, "Deduplicate active local sync jobs", ActiveJobUniquenessSql),
        new(3, "Expand restricted-folder ACL cache", AccessControlSql),
        new(4, "Key folder access by permission", EmaillessPermissionsSql)
    ];
    /// <summary>
    /// Sql may hold several statements, which are run as one command. Version is the value stored
    /// in SchemaMigrations and compared against the current maximum.
    /// </summary>
    private sealed record Migration(int Version, string Name, string Sql);

    public SqliteDatabaseMigrator(
        SqliteConnectionFactory connectionFactory,
        ILogger<SqliteDatabaseMigrator> logger)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    public async Task MigrateAsync(CancellationToken cancellationToken)
    {
        // Each call opens its own connection and disposes it on exit, so no connection state is
        // shared between calls.
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        // The tracking table must exist before the maximum version can be read; on a new, empty
        // database it is created here.
        await EnsureMigrationTableAsync(connection, cancellationToken).ConfigureAwait(false);
        var currentVersion = await GetCurrentVersionAsync(connection, cancellationToken)
            .ConfigureAwait(false);

        // Filtering on the maximum means a missing version below it is never filled in. For
        // example, if the stored maximum is 2, only versions 3 and 4 run, in that order.
        foreach (var migration in Migrations.Where(item => item.Version > currentVersion))
        {
            // The script and its version row commit together, so a migration is never recorded
            // without its schema changes, or applied without being recorded.
            await using var transaction = connection.BeginTransaction();
            try
            {
                await using var schemaCommand = connection.CreateCommand();
                // Microsoft.Data.Sqlite requires commands on a connection with an active
                // transaction to be bound to that transaction.
                schemaCommand.Transaction = transaction;
                schemaCommand.CommandText = migration.Sql;
                // Microsoft.Data.Sqlite executes the statements of a multi-statement script one
                // after another. If any statement fails, an exception reaches the catch block.
                await schemaCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                await using var recordCommand = connection.CreateCommand();
                recordCommand.Transaction = transaction;
                recordCommand.CommandText = """
INSERT INTO SchemaMigrations (Version, Name, AppliedUtc)
VALUES ($version, $name, $appliedUtc);
""";
                recordCommand.Parameters.AddWithValue("$version", migration.Version);
                recordCommand.Parameters.AddWithValue("$name", migration.Name);
                // The round-trip "O" format keeps the offset and full precision, so stored
                // timestamps parse back exactly.
                recordCommand.Parameters.AddWithValue(
                    "$appliedUtc",
                    DateTimeOffset.UtcNow.ToString("O"));
                await recordCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                // Logging follows the commit, so the message appears only for migrations that were
                // actually saved.
                transaction.Commit();
                MigrationApplied(_logger, migration.Version, migration.Name, null);
            }
            catch
            {
                // Undoes the partial script and its version row, then rethrows. The loop stops, so
                // later migrations are not attempted until the next call.
                transaction.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Reports the applied version without migrating. It still creates the tracking table if it is
    /// missing, so a new database reports 0 instead of failing.
    /// </summary>
    public async Task<int> GetCurrentVersionAsync(CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        await EnsureMigrationTableAsync(connection, cancellationToken).ConfigureAwait(false);
        return await GetCurrentVersionAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    private static async Task EnsureMigrationTableAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // IF NOT EXISTS makes this step harmless to repeat on every call to either public method.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS SchemaMigrations (
    Version INTEGER NOT NULL PRIMARY KEY,
    Name TEXT NOT NULL,
    AppliedUtc TEXT NOT NULL
);
""";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<int> GetCurrentVersionAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // COALESCE turns the null MAX of an empty table into 0, so a new database runs every
        // migration starting from version 1.
        command.CommandText = "SELECT COALESCE(MAX(Version), 0) FROM SchemaMigrations;";
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SQLite returns integers as Int64; converting with the invariant culture narrows the
        // value to int.
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }
}
