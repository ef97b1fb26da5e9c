/*
 * Writes admin changes to a relational database, putting each change and its audit log row in one
 * transaction. Each public operation hands a lambda to TransactionAsync, which opens a connection,
 * begins a transaction, runs the lambda, and then commits or rolls back. The lambdas send
 * parameterized statements through ExecuteAsync and finish with InsertAuditAsync. That way the
 * data rows and the audit row are either stored together or not at all. Saving admission records
 * also invalidates the "public" cache entry once the commit has succeeded.
 */
using System.Data.Common;
using Brilelin.Infrastructure.Caching;
using Brilelin.Infrastructure.Candidate;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Infrastructure.Administration;

internal sealed class AdminAdmissionRepository
{
    private readonly IRelationalConnectionFactory _connectionFactory;
    private readonly IApplicationCache _cache;

    public AdminAdmissionRepository(
        IRelationalConnectionFactory connectionFactory,
        IApplicationCache cache)
    {
        _connectionFactory = connectionFactory;
        _cache = cache;
    }

    /// <summary>
    /// Each record is upserted by deleting any row with its id and then inserting it fresh. If the
    /// list holds the same id twice, the later record is the one left. An empty list still writes
    /// the audit row and invalidates the cache.
    /// </summary>
    public async Task SaveRecordsAsync(
        IReadOnlyList<CandidateAdmissionRecord> records,
        AdminAuditEntry audit,
        CancellationToken cancellationToken)
    {
        await TransactionAsync(async (connection, transaction) =>
        {
            foreach (var record in records)
            {
                await ExecuteAsync(
                    connection,
                    transaction,
                    "DELETE FROM admission_records WHERE id = @id",
                    [new SqlValue("@id", record.Id)],
                    cancellationToken);
                await ExecuteAsync(
                    connection,
                    transaction,
                    """
                    INSERT INTO admission_records (
                      id, kind, exam_id, user_id, school_id, status, payload_json, created_at, updated_at
                    ) VALUES (
                      @id, @kind, @examId, @userId, @schoolId, @status, @payload, @createdAt, @updatedAt
                    )
                    """,
                    [
                        new SqlValue("@id", record.Id),
                        new SqlValue("@kind", record.Kind),
                        new SqlValue("@examId", record.ExamId),
                        new SqlValue("@userId", record.UserId),
                        new SqlValue("@schoolId", record.SchoolId),
                        new SqlValue("@status", record.Status),
                        new SqlValue("@payload", record.Payload.ToJsonString()),
                        new SqlValue("@createdAt", record.CreatedAt),
                        new SqlValue("@updatedAt", record.UpdatedAt)
                    ],
                    cancellationToken);
            }

            // The audit row is written after all records, in the same transaction, so a failure on
            // any record also discards the audit entry.
            await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        }, cancellationToken);

        // This runs only after TransactionAsync returns, so the cache is cleared only when the
        // commit succeeded; an exception inside the transaction skips it.
        await _cache.InvalidateAsync("public");
    }

    /// <summary>
    /// The role is fixed to 'admission_school', with admin_level and class_id stored as NULL, the
    /// account active (1) and must_change_password 0. Only the id, username, school, display name
    /// and creation time come from the account argument.
    /// </summary>
    public Task CreateAccountAsync(
        AdminUser account,
        string passwordHash,
        AdminAuditEntry audit,
        CancellationToken cancellationToken)
    {
        return TransactionAsync(async (connection, transaction) =>
        {
            await ExecuteAsync(
                connection,
                transaction,
                """
                INSERT INTO users (
                  id, username, password_hash, role, admin_level, school_id, class_id,
                  display_name, active, must_change_password, created_at
                ) VALUES (
                  @id, @username, @passwordHash, 'admission_school', NULL, @schoolId, NULL,
                  @displayName, 1, 0, @createdAt
                )
                """,
                [
                    new SqlValue("@id", account.Id),
                    new SqlValue("@username", account.Username),
                    new SqlValue("@passwordHash", passwordHash),
                    new SqlValue("@schoolId", account.SchoolId),
                    new SqlValue("@displayName", account.DisplayName),
                    new SqlValue("@createdAt", account.CreatedAt)
                ],
                cancellationToken);
            await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// A null passwordHash selects the statement that leaves the stored hash unchanged. A non-null
    /// value also overwrites password_hash.
    /// </summary>
    public Task UpdateAccountAsync(
        string accountId,
        string displayName,
        bool active,
        string? passwordHash,
        AdminAuditEntry audit,
        CancellationToken cancellationToken)
    {
        return TransactionAsync(async (connection, transaction) =>
        {
            await ExecuteAsync(
                connection,
                transaction,
                passwordHash is null
                    ? "UPDATE users SET display_name = @displayName, active = @active WHERE id = @id"
                    : "UPDATE users SET display_name = @displayName, active = @active, password_hash = @passwordHash WHERE id = @id",
                [
                    new SqlValue("@displayName", displayName),
                    new SqlValue("@active", active ? 1 : 0),
                    new SqlValue("@passwordHash", passwordHash),
                    new SqlValue("@id", accountId)
                ],
                cancellationToken);
            await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// Connection and transaction live only for one call and are disposed when it ends. Any
    /// exception from the operation or the commit, cancellation included, triggers a rollback and
    /// is then rethrown unchanged to the caller.
    /// </summary>
    private async Task TransactionAsync(
        Func<DbConnection, DbTransaction, Task> operation,
        CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            await operation(connection, transaction);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    private static Task InsertAuditAsync(
        DbConnection connection,
        DbTransaction transaction,
        AdminAuditEntry audit,
        CancellationToken cancellationToken)
    {
        return ExecuteAsync(
            connection,
            transaction,
            "INSERT INTO audit_logs (id, actor_id, action, detail, created_at) VALUES (@id, @actorId, @action, @detail, @createdAt)",
            [
                new SqlValue("@id", audit.Id),
                new SqlValue("@actorId", audit.ActorId),
                new SqlValue("@action", audit.Action),
                new SqlValue("@detail", audit.Detail),
                new SqlValue("@createdAt", audit.CreatedAt)
            ],
            cancellationToken);
    }

    private static async Task ExecuteAsync(
        DbConnection connection,
        DbTransaction transaction,
        string sql,
        IReadOnlyList<SqlValue> values,
        CancellationToken cancellationToken)
    {
        // The command is tied to the caller's transaction, so its statement commits or rolls back
        // together with the other statements in that transaction.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var value in values)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = value.Name;
            // A null value is replaced by DBNull.Value, which is how ADO.NET parameters carry SQL
            // NULL. This is how a null school id or password hash reaches the database.
            parameter.Value = value.Value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Pairs a parameter name, including its "@" prefix as written in the SQL, with the value to
    /// bind.
    /// </summary>
    private sealed record SqlValue(string Name, object? Value);
}
