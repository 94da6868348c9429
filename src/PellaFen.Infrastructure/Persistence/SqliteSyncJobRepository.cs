/*
 * Stores sync jobs in a SQLite SyncJobs table and moves them through a status lifecycle. Jobs are
 * enqueued, then claimed with TryMarkRunningAsync, then finished as succeeded, retry-scheduled,
 * failed or cancelled. Every statement runs on its own connection from the factory, with values
 * bound by name, and both are disposed before the method returns. Across the queries, "active"
 * means Pending, Running or RetryScheduled. Transitions out of Running add Status = Running to
 * their WHERE clause, so a job cancelled in the meantime keeps its cancelled state. Rows are
 * written through AddJobParameters and read back through Map, and both follow the same
 * eleven-column layout.
 */
using PellaFen.Application.Persistence;
using PellaFen.Domain;
using Microsoft.Data.Sqlite;

namespace PellaFen.Infrastructure.Persistence;

/// <summary>
/// Keeps no data between calls apart from the connection factory, so each method's effect lives
/// entirely in the database rows it touches.
/// </summary>
public sealed class SqliteSyncJobRepository : ISyncJobRepository
{
    /// <summary>
    /// Source of a freshly opened connection for each operation; the repository never holds a
    /// connection across calls.
    /// </summary>
    private readonly SqliteConnectionFactory connectionFactory;


    public SqliteSyncJobRepository(
        SqliteConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }


    /// <summary>
    /// Writes the job exactly as given, with no duplicate check, so the caller chooses its Status,
    /// AttemptCount, NextAttemptUtc and timestamps.
    /// </summary>
    public async Task EnqueueAsync(
        SyncJob job,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);

        // The await using declarations dispose the command and then the connection when the method
        // exits, including when the query throws or is cancelled.
        await using var connection = await connectionFactory.OpenAsync(
                cancellationToken)
            .ConfigureAwait(false);

        await using var command = connection.CreateCommand();

        command.CommandText =
            """
            INSERT INTO SyncJobs
                (Id, ItemId, AccountId, Operation, Status, PayloadJson, AttemptCount,
                 NextAttemptUtc, LastError, CreatedUtc, UpdatedUtc)
            VALUES
                ($id, $itemId, $accountId, $operation, $status, $payloadJson, $attemptCount,
                 $nextAttemptUtc, $lastError, $createdUtc, $updatedUtc);
            """;

        // The parameter names bound here must match the $-names in the VALUES list, because SQLite
        // binds them by name.
        AddJobParameters(command, job);
        await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
    }


    /// <summary>
    /// Inserts the job only when the same item has no active job of the same operation, and returns
    /// whether a row was written. For example, with a Pending Upload for item A, a second Upload
    /// for A returns false, while an UpdateRemote for A is still inserted. Succeeded, Failed and
    /// Cancelled jobs never block.
    /// </summary>
    public async Task<bool> EnqueueIfNotActiveAsync(
        SyncJob job,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        // The duplicate test uses ItemId = $itemId, and SQL equality with NULL is never true. A
        // job without an item would therefore always pass the check and never be deduplicated, so
        // it is rejected here instead.
        if (!job.ItemId.HasValue)
        {
            throw new ArgumentException(
                "Deduplicated sync jobs require an item ID.",
                nameof(job));
        }

        await using var connection = await connectionFactory.OpenAsync(
                cancellationToken)
            .ConfigureAwait(false);

        await using var command = connection.CreateCommand();

        // INSERT ... SELECT ... WHERE NOT EXISTS folds the check and the write into one statement,
        // so no separate read can go stale before the insert.
        command.CommandText =
            """
            INSERT INTO SyncJobs
                (Id, ItemId, AccountId, Operation, Status, PayloadJson, AttemptCount,
                 NextAttemptUtc, LastError, CreatedUtc, UpdatedUtc)
            SELECT
                $id, $itemId, $accountId, $operation, $status, $payloadJson, $attemptCount,
                $nextAttemptUtc, $lastError, $createdUtc, $updatedUtc
            WHERE NOT EXISTS (
                SELECT 1 FROM SyncJobs
                WHERE ItemId = $itemId
                  AND Operation = $operation
                  AND Status IN ($pending, $running, $retrying)
            );
            """;
        AddJobParameters(command, job);
        // The active statuses are bound as parameters rather than written as literals, so the SQL
        // follows whatever integers the enum assigns.
        command.Parameters.AddWithValue("$pending", (int)SyncJobStatus.Pending);
        command.Parameters.AddWithValue("$running", (int)SyncJobStatus.Running);
        command.Parameters.AddWithValue("$retrying", (int)SyncJobStatus.RetryScheduled);

        var inserted = await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        // The affected-row count is 1 when the SELECT produced a row and it was inserted, and 0
        // when NOT EXISTS filtered it out.
        return inserted == 1;
    }


    /// <summary>
    /// Deduplicates across the three placeholder operations as one group. Any active
    /// CreatePlaceholder, UpdatePlaceholder or DeletePlaceholder job for the item blocks a new job
    /// of any of these kinds. For example, with a Running UpdatePlaceholder for item A, enqueueing
    /// DeletePlaceholder for A returns false and writes nothing.
    /// </summary>
    public async Task<bool> EnqueueRemoteChangeIfNotActiveAsync(
        SyncJob job,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        // The NOT EXISTS clause only looks at the three placeholder operations. A job with any
        // other operation would never be compared against its own kind, and a job without an item
        // would never match, so both are refused.
        if (!job.ItemId.HasValue ||
            job.Operation is not (
                SyncJobOperation.CreatePlaceholder or
                SyncJobOperation.UpdatePlaceholder or
                SyncJobOperation.DeletePlaceholder))
        {
            throw new ArgumentException(
                "Remote change jobs require an item and a placeholder operation.",
                nameof(job));
        }

        await using var connection = await connectionFactory.OpenAsync(
                cancellationToken)
            .ConfigureAwait(false);

        await using var command = connection.CreateCommand();

        command.CommandText =
            """
            INSERT INTO SyncJobs
                (Id, ItemId, AccountId, Operation, Status, PayloadJson, AttemptCount,
                 NextAttemptUtc, LastError, CreatedUtc, UpdatedUtc)
            SELECT
                $id, $itemId, $accountId, $operation, $status, $payloadJson, $attemptCount,
                $nextAttemptUtc, $lastError, $createdUtc, $updatedUtc
            WHERE NOT EXISTS (
                SELECT 1 FROM SyncJobs
                WHERE ItemId = $itemId
                  AND Operation IN ($createPlaceholder, $updatePlaceholder, $deletePlaceholder)
                  AND Status IN ($pending, $running, $retrying)
            );
            """;

        AddJobParameters(command, job);
        command.Parameters.AddWithValue(
            "$createPlaceholder",
            (int)SyncJobOperation.CreatePlaceholder);
        command.Parameters.AddWithValue(
            "$updatePlaceholder",
            (int)SyncJobOperation.UpdatePlaceholder);
        command.Parameters.AddWithValue(
            "$deletePlaceholder",
            (int)SyncJobOperation.DeletePlaceholder);
        command.Parameters.AddWithValue("$pending", (int)SyncJobStatus.Pending);
        command.Parameters.AddWithValue("$running", (int)SyncJobStatus.Running);
        command.Parameters.AddWithValue("$retrying", (int)SyncJobStatus.RetryScheduled);

        var inserted = await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        return inserted == 1;
    }


    /// <summary>
    /// Returns true when the item has an active Upload or UpdateRemote job, treating the two
    /// operations as one kind of outgoing work.
    /// </summary>
    public async Task<bool> HasActiveUploadAsync(
        Guid itemId,
        CancellationToken cancellationToken)
    {
        // An empty GUID is refused before any connection is opened.
        if (itemId == Guid.Empty)
        {
            throw new ArgumentException(
                "Sync item ID cannot be empty.",
                nameof(itemId));
        }

        await using var connection = await connectionFactory.OpenAsync(
                cancellationToken)
            .ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        // SELECT EXISTS always returns exactly one row holding 0 or 1, so the scalar is never
        // null.
        command.CommandText =
            """
            SELECT EXISTS (
                SELECT 1
                FROM SyncJobs
                WHERE ItemId = $itemId
                  AND Operation IN ($upload, $updateRemote)
                  AND Status IN ($pending, $running, $retrying)
            );
            """;
        command.Parameters.AddWithValue(
            "$itemId",
            SqliteValue.Guid(itemId));
        command.Parameters.AddWithValue(
            "$upload",
            (int)SyncJobOperation.Upload);
        command.Parameters.AddWithValue(
            "$updateRemote",
            (int)SyncJobOperation.UpdateRemote);
        command.Parameters.AddWithValue(
            "$pending",
            (int)SyncJobStatus.Pending);
        command.Parameters.AddWithValue(
            "$running",
            (int)SyncJobStatus.Running);
        command.Parameters.AddWithValue(
            "$retrying",
            (int)SyncJobStatus.RetryScheduled);

        // SQLite integers come back as 64-bit values; Convert.ToInt64 normalizes the boxed result
        // before it is compared with 1.
        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt64(
            value,
            System.Globalization.CultureInfo.InvariantCulture) == 1L;
    }


    /// <summary>
    /// Same check as HasActiveUploadAsync, but for the single operation the caller names. The item
    /// ID is not validated, so an ID that matches no rows simply yields false.
    /// </summary>
    public async Task<bool> HasActiveOperationAsync(
        Guid itemId,
        SyncJobOperation operation,
        CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(
                cancellationToken)
            .ConfigureAwait(false);

        await using var command = connection.CreateCommand();

        command.CommandText =
            """
            SELECT EXISTS (
                SELECT 1 FROM SyncJobs
                WHERE ItemId = $itemId
                  AND Operation = $operation
                  AND Status IN ($pending, $running, $retrying)
            );
            """;
        command.Parameters.AddWithValue(
            "$itemId",
            SqliteValue.Guid(itemId));
        command.Parameters.AddWithValue("$operation", (int)operation);
        command.Parameters.AddWithValue("$pending", (int)SyncJobStatus.Pending);
        command.Parameters.AddWithValue("$running", (int)SyncJobStatus.Running);
        command.Parameters.AddWithValue("$retrying", (int)SyncJobStatus.RetryScheduled);

        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt64(
            value,
            System.Globalization.CultureInfo.InvariantCulture) == 1L;
    }


    /// <summary>
    /// Returns every Running job to RetryScheduled, counting the interrupted run as an attempt and
    /// making the job due at utcNow; the result is the number of rows changed. For example, a
    /// Running job with AttemptCount 2 becomes RetryScheduled with AttemptCount 3. The update
    /// touches all Running rows, whoever claimed them, so a call while workers are busy would hand
    /// their jobs back to the queue.
    /// </summary>
    public async Task<int> RecoverInterruptedAsync(
        DateTimeOffset utcNow,
        CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(
                cancellationToken)
            .ConfigureAwait(false);

        await using var command = connection.CreateCommand();

        // The error text is a fixed SQL literal, so every recovered job records the same message.
        command.CommandText =
            """
            UPDATE SyncJobs
            SET Status = $retrying,
                AttemptCount = AttemptCount + 1,
                NextAttemptUtc = $utcNow,
                LastError = 'Interrupted by application shutdown.',
                UpdatedUtc = $utcNow
            WHERE Status = $running;
            """;

        command.Parameters.AddWithValue("$retrying", (int)SyncJobStatus.RetryScheduled);
        command.Parameters.AddWithValue("$running", (int)SyncJobStatus.Running);
        command.Parameters.AddWithValue(
            "$utcNow",
            SqliteValue.DateTime(utcNow));

        return await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
    }


    /// <summary>
    /// Returns up to maximumCount jobs that are Pending or RetryScheduled and due, meaning they
    /// have no NextAttemptUtc or one at or before utcNow. Running jobs are left out, so a claimed
    /// job is not offered again until its status changes.
    /// </summary>
    public async Task<IReadOnlyList<SyncJob>> GetRecoverableAsync(
        int maximumCount,
        DateTimeOffset utcNow,
        CancellationToken cancellationToken)
    {
        // A count below 1 throws; the value is then bound as the LIMIT parameter.
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumCount, 1);

        await using var connection = await connectionFactory.OpenAsync(
                cancellationToken)
            .ConfigureAwait(false);

        await using var command = connection.CreateCommand();

        // The rows are ordered oldest first by CreatedUtc, with Id breaking ties, so jobs created
        // at the same instant keep a stable order from call to call. The time comparisons and
        // ordering act on the values SqliteValue.DateTime stores, so they hold only while that
        // encoding sorts in time order.
        command.CommandText =
            """
            SELECT Id, ItemId, AccountId, Operation, Status, PayloadJson, AttemptCount,
                   NextAttemptUtc, LastError, CreatedUtc, UpdatedUtc
            FROM SyncJobs
            WHERE Status IN ($pending, $retrying)
              AND (NextAttemptUtc IS NULL OR NextAttemptUtc <= $utcNow)
            ORDER BY CreatedUtc, Id
            LIMIT $maximumCount;
            """;

        command.Parameters.AddWithValue("$pending", (int)SyncJobStatus.Pending);
        command.Parameters.AddWithValue("$retrying", (int)SyncJobStatus.RetryScheduled);
        command.Parameters.AddWithValue(
            "$utcNow",
            SqliteValue.DateTime(utcNow));
        command.Parameters.AddWithValue("$maximumCount", maximumCount);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);

        // When no job is due, the result is an empty list, not null.
        var jobs = new List<SyncJob>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            jobs.Add(Map(reader));
        }

        return jobs;
    }


    /// <summary>
    /// Claim step: moves the job to Running only when it is still Pending or RetryScheduled, and
    /// returns true only if this call changed the row. If two workers fetch the same job and both
    /// try to claim it, the single-statement update lets only one match; the other sees zero rows
    /// and gets false. The predicate's $pending and $retrying are the names UpdateStatusAsync
    /// binds.
    /// </summary>
    public Task<bool> TryMarkRunningAsync(
        Guid jobId,
        DateTimeOffset utcNow,
        CancellationToken cancellationToken) =>
        UpdateStatusAsync(
            jobId,
            SyncJobStatus.Running,
            utcNow,
            "Status IN ($pending, $retrying)",
            cancellationToken);


    /// <summary>
    /// Marks the job succeeded only while it is Running, and clears LastError and NextAttemptUtc
    /// while leaving AttemptCount unchanged. If the job has left Running, for example because it
    /// was cancelled, nothing changes and no error is reported.
    /// </summary>
    public async Task MarkSucceededAsync(
        Guid jobId,
        DateTimeOffset utcNow,
        CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(
                cancellationToken)
            .ConfigureAwait(false);

        await using var command = connection.CreateCommand();

        command.CommandText =
            """
            UPDATE SyncJobs
            SET Status = $status, LastError = NULL, NextAttemptUtc = NULL, UpdatedUtc = $updatedUtc
            WHERE Id = $id AND Status = $running;
            """;

        command.Parameters.AddWithValue("$status", (int)SyncJobStatus.Succeeded);
        command.Parameters.AddWithValue(
            "$updatedUtc",
            SqliteValue.DateTime(utcNow));
        command.Parameters.AddWithValue("$id", SqliteValue.Guid(jobId));
        command.Parameters.AddWithValue("$running", (int)SyncJobStatus.Running);

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }


    /// <summary>
    /// Moves a Running job to RetryScheduled with the attempt count and due time the caller
    /// computed. The count overwrites the stored value rather than adding to it, and no backoff is
    /// calculated here. For example, passing 3 and now plus 30 seconds makes GetRecoverableAsync
    /// return the job once its utcNow reaches that time.
    /// </summary>
    public async Task ScheduleRetryAsync(
        Guid jobId,
        int attemptCount,
        DateTimeOffset nextAttemptUtc,
        string safeError,
        DateTimeOffset utcNow,
        CancellationToken cancellationToken)
    {
        // A negative count is refused, and a blank message is refused, so every retry records a
        // reason.
        ArgumentOutOfRangeException.ThrowIfNegative(attemptCount);
        ArgumentException.ThrowIfNullOrWhiteSpace(safeError);

        await using var connection = await connectionFactory.OpenAsync(
                cancellationToken)
            .ConfigureAwait(false);

        await using var command = connection.CreateCommand();

        command.CommandText =
            """
            UPDATE SyncJobs
            SET Status = $status, AttemptCount = $attemptCount, NextAttemptUtc = $nextAttemptUtc,
                LastError = $lastError, UpdatedUtc = $updatedUtc
            WHERE Id = $id AND Status = $running;
            """;

        command.Parameters.AddWithValue("$status", (int)SyncJobStatus.RetryScheduled);
        command.Parameters.AddWithValue("$attemptCount", attemptCount);
        command.Parameters.AddWithValue(
            "$nextAttemptUtc",
            SqliteValue.DateTime(nextAttemptUtc));
        command.Parameters.AddWithValue("$lastError", safeError);
        command.Parameters.AddWithValue(
            "$updatedUtc",
            SqliteValue.DateTime(utcNow));
        command.Parameters.AddWithValue("$id", SqliteValue.Guid(jobId));
        command.Parameters.AddWithValue("$running", (int)SyncJobStatus.Running);

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }


    /// <summary>
    /// Terminal failure, applied only to a Running job. NextAttemptUtc is cleared and the Failed
    /// status removes the job from every active and recoverable query.
    /// </summary>
    public async Task MarkFailedAsync(
        Guid jobId,
        string safeError,
        DateTimeOffset utcNow,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(safeError);

        await using var connection = await connectionFactory.OpenAsync(
                cancellationToken)
            .ConfigureAwait(false);

        await using var command = connection.CreateCommand();

        command.CommandText =
            """
            UPDATE SyncJobs
            SET Status = $failed, LastError = $lastError, NextAttemptUtc = NULL,
                UpdatedUtc = $updatedUtc
            WHERE Id = $id AND Status = $running;
            """;

        command.Parameters.AddWithValue("$failed", (int)SyncJobStatus.Failed);
        command.Parameters.AddWithValue("$lastError", safeError);
        command.Parameters.AddWithValue(
            "$updatedUtc",
            SqliteValue.DateTime(utcNow));
        command.Parameters.AddWithValue("$id", SqliteValue.Guid(jobId));
        command.Parameters.AddWithValue("$running", (int)SyncJobStatus.Running);

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the other finishing methods, cancellation also applies to Pending and RetryScheduled
    /// jobs, not just Running ones.
    /// </summary>
    public Task MarkCancelledAsync(
        Guid jobId,
        string safeReason,
        DateTimeOffset utcNow,
        CancellationToken cancellationToken) =>
        SetCancelledAsync(jobId, safeReason, utcNow, cancellationToken);

    /// <summary>
    /// Cancels, in one UPDATE, every active job whose item is in itemIds and whose operation is in
    /// operations, and returns the number of rows changed. If either collection is empty, it
    /// returns 0 without opening a connection.
    /// </summary>
    public async Task<int> CancelActiveForItemsAsync(
        IReadOnlyCollection<Guid> itemIds,
        IReadOnlyCollection<SyncJobOperation> operations,
        string safeReason,
        DateTimeOffset utcNow,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(itemIds);
        ArgumentNullException.ThrowIfNull(operations);
        ArgumentException.ThrowIfNullOrWhiteSpace(safeReason);
        if (itemIds.Count == 0 || operations.Count == 0)
        {
            return 0;
        }

        await using var connection = await connectionFactory.OpenAsync(
                cancellationToken)
            .ConfigureAwait(false);

        await using var command = connection.CreateCommand();

        // Builds one parameter name per value. For example, two items and one operation give
        // "$item0, $item1" and "$operation0". Only these generated names are spliced into the SQL;
        // the values themselves are bound as parameters.
        var itemParameters = itemIds.Select((_, index) => $"$item{index}")
            .ToArray();
        var operationParameters = operations.Select(
                (_, index) => $"$operation{index}")
            .ToArray();

        command.CommandText =
            $"""
            UPDATE SyncJobs
            SET Status = $cancelled, LastError = $reason, NextAttemptUtc = NULL,
                UpdatedUtc = $updatedUtc
            WHERE ItemId IN ({string.Join(", ", itemParameters)})
              AND Operation IN ({string.Join(", ", operationParameters)})
              AND Status IN ($pending, $running, $retrying);
            """;

        command.Parameters.AddWithValue(
            "$cancelled",
            (int)SyncJobStatus.Cancelled);
        command.Parameters.AddWithValue("$reason", safeReason);
        command.Parameters.AddWithValue(
            "$updatedUtc",
            SqliteValue.DateTime(utcNow));
        command.Parameters.AddWithValue("$pending", (int)SyncJobStatus.Pending);
        command.Parameters.AddWithValue("$running", (int)SyncJobStatus.Running);
        command.Parameters.AddWithValue("$retrying", (int)SyncJobStatus.RetryScheduled);

        // This loop enumerates the collection again and pairs each value with the name at the same
        // index, so both passes must yield the same order. Duplicate IDs just bind the same value
        // twice.
        foreach (var (value, index) in itemIds.Select((value, index) => (value, index)))
        {
            command.Parameters.AddWithValue(
                itemParameters[index],
                SqliteValue.Guid(value));
        }

        foreach (var (value, index) in operations.Select(
            (value, index) => (value, index)))
        {
            command.Parameters.AddWithValue(
                operationParameters[index],
                (int)value);
        }

        return await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
    }


    /// <summary>
    /// Lists the account's jobs of any status, most recently updated first, with Id DESC breaking
    /// ties. Jobs with a null AccountId never match the equality test and are never listed.
    /// </summary>
    public async Task<IReadOnlyList<SyncJob>> ListRecentAsync(
        Guid accountId,
        int maximumCount,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumCount, 1);

        await using var connection = await connectionFactory.OpenAsync(
                cancellationToken)
            .ConfigureAwait(false);

        await using var command = connection.CreateCommand();

        command.CommandText =
            """
            SELECT Id, ItemId, AccountId, Operation, Status, PayloadJson, AttemptCount,
                   NextAttemptUtc, LastError, CreatedUtc, UpdatedUtc
            FROM SyncJobs
            WHERE AccountId = $accountId
            ORDER BY UpdatedUtc DESC, Id DESC
            LIMIT $maximumCount;
            """;

        command.Parameters.AddWithValue(
            "$accountId",
            SqliteValue.Guid(accountId));
        command.Parameters.AddWithValue("$maximumCount", maximumCount);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);

        var jobs = new List<SyncJob>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            jobs.Add(Map(reader));
        }

        return jobs;
    }


    /// <summary>
    /// Counts the account's jobs per status. Counts are indexed by each status's integer value, and
    /// any status with no rows stays 0. For example, four Pending rows and one Failed row give
    /// Pending 4, Failed 1 and 0 for the other four statuses.
    /// </summary>
    public async Task<SyncJobStatistics> GetStatisticsAsync(
        Guid accountId,
        CancellationToken cancellationToken)
    {
        var counts = new int[Enum.GetValues<SyncJobStatus>().Length];

        await using var connection = await connectionFactory.OpenAsync(
                cancellationToken)
            .ConfigureAwait(false);

        await using var command = connection.CreateCommand();

        command.CommandText =
            """
            SELECT Status, COUNT(*)
            FROM SyncJobs
            WHERE AccountId = $accountId
            GROUP BY Status;
            """;

        command.Parameters.AddWithValue(
            "$accountId",
            SqliteValue.Guid(accountId));

        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var status = reader.GetInt32(0);
            // Stored status values outside the array's range are skipped instead of raising an
            // index error.
            if (status >= 0 && status < counts.Length)
            {
                counts[status] = reader.GetInt32(1);
            }
        }

        return new SyncJobStatistics(
            Pending: counts[(int)SyncJobStatus.Pending],
            Running: counts[(int)SyncJobStatus.Running],
            RetryScheduled: counts[(int)SyncJobStatus.RetryScheduled],
            Succeeded: counts[(int)SyncJobStatus.Succeeded],
            Failed: counts[(int)SyncJobStatus.Failed],
            Cancelled: counts[(int)SyncJobStatus.Cancelled]);
    }


    /// <summary>
    /// Cancels one job if it is still active and clears its due time. A job that is already
    /// Succeeded, Failed or Cancelled is left as is, and the caller is not told.
    /// </summary>
    private async Task SetCancelledAsync(
        Guid jobId,
        string safeReason,
        DateTimeOffset utcNow,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(safeReason);

        await using var connection = await connectionFactory.OpenAsync(
                cancellationToken)
            .ConfigureAwait(false);

        await using var command = connection.CreateCommand();

        command.CommandText =
            """
            UPDATE SyncJobs
            SET Status = $cancelled, LastError = $reason, NextAttemptUtc = NULL,
                UpdatedUtc = $updatedUtc
            WHERE Id = $id AND Status IN ($pending, $running, $retrying);
            """;

        command.Parameters.AddWithValue(
            "$cancelled",
            (int)SyncJobStatus.Cancelled);
        command.Parameters.AddWithValue("$reason", safeReason);
        command.Parameters.AddWithValue(
            "$updatedUtc",
            SqliteValue.DateTime(utcNow));
        command.Parameters.AddWithValue("$id", SqliteValue.Guid(jobId));
        command.Parameters.AddWithValue("$pending", (int)SyncJobStatus.Pending);
        command.Parameters.AddWithValue("$running", (int)SyncJobStatus.Running);
        command.Parameters.AddWithValue("$retrying", (int)SyncJobStatus.RetryScheduled);

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }


    /// <summary>
    /// Changes only Status and UpdatedUtc, so claiming a job leaves AttemptCount alone; attempts
    /// are counted by ScheduleRetryAsync callers and by RecoverInterruptedAsync. The predicate is
    /// spliced into the WHERE clause as text, so it may only refer to the parameters bound here.
    /// The method returns true when exactly one row matched.
    /// </summary>
    private async Task<bool> UpdateStatusAsync(
        Guid jobId,
        SyncJobStatus status,
        DateTimeOffset utcNow,
        string predicate,
        CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(
                cancellationToken)
            .ConfigureAwait(false);

        await using var command = connection.CreateCommand();

        command.CommandText =
            $"""
            UPDATE SyncJobs
            SET Status = $status, UpdatedUtc = $updatedUtc
            WHERE Id = $id AND {predicate};
            """;

        command.Parameters.AddWithValue("$status", (int)status);
        command.Parameters.AddWithValue(
            "$updatedUtc",
            SqliteValue.DateTime(utcNow));
        command.Parameters.AddWithValue("$id", SqliteValue.Guid(jobId));
        command.Parameters.AddWithValue("$pending", (int)SyncJobStatus.Pending);
        command.Parameters.AddWithValue("$retrying", (int)SyncJobStatus.RetryScheduled);

        var updated = await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        return updated == 1;
    }


    /// <summary>
    /// Binds every SyncJob field under the names shared by the three insert statements. ItemId,
    /// AccountId, PayloadJson, NextAttemptUtc and LastError go through the nullable helpers, since
    /// the record allows them to be absent.
    /// </summary>
    private static void AddJobParameters(
        SqliteCommand command,
        SyncJob job)
    {
        command.Parameters.AddWithValue("$id", SqliteValue.Guid(job.Id));
        command.Parameters.AddWithValue(
            "$itemId",
            SqliteValue.NullableGuid(job.ItemId));
        command.Parameters.AddWithValue(
            "$accountId",
            SqliteValue.NullableGuid(job.AccountId));
        command.Parameters.AddWithValue("$operation", (int)job.Operation);
        command.Parameters.AddWithValue("$status", (int)job.Status);
        command.Parameters.AddWithValue(
            "$payloadJson",
            SqliteValue.NullableString(job.PayloadJson));
        command.Parameters.AddWithValue("$attemptCount", job.AttemptCount);
        command.Parameters.AddWithValue(
            "$nextAttemptUtc",
            SqliteValue.NullableDateTime(job.NextAttemptUtc));
        command.Parameters.AddWithValue(
            "$lastError",
            SqliteValue.NullableString(job.LastError));
        command.Parameters.AddWithValue(
            "$createdUtc",
            SqliteValue.DateTime(job.CreatedUtc));
        command.Parameters.AddWithValue(
            "$updatedUtc",
            SqliteValue.DateTime(job.UpdatedUtc));
    }


    /// <summary>
    /// Reads columns by position 0 to 10, so it depends on the column order of the SELECTs in
    /// GetRecoverableAsync and ListRecentAsync. Any reordering there must be mirrored here. The
    /// integer casts to the two enums do not validate, so an unknown stored value becomes an
    /// undefined enum value rather than an error.
    /// </summary>
    private static SyncJob Map(SqliteDataReader reader)
    {
        return new SyncJob(
            Id: SqliteValue.ReadGuid(reader, 0),
            ItemId: SqliteValue.ReadNullableGuid(reader, 1),
            AccountId: SqliteValue.ReadNullableGuid(reader, 2),
            Operation: (SyncJobOperation)reader.GetInt32(3),
            Status: (SyncJobStatus)reader.GetInt32(4),
            PayloadJson: SqliteValue.ReadNullableString(reader, 5),
            AttemptCount: reader.GetInt32(6),
            NextAttemptUtc: SqliteValue.ReadNullableDateTime(reader, 7),
            LastError: SqliteValue.ReadNullableString(reader, 8),
            CreatedUtc: SqliteValue.ReadDateTime(reader, 9),
            UpdatedUtc: SqliteValue.ReadDateTime(reader, 10));
    }
}
