/*
 * Does two kinds of admin persistence work. The first backfills result statistics: when the
 * repository reports they are needed, it loads one operational snapshot, takes each exam's
 * approved registrations and persisted results, calculates statistics, and writes them in a single
 * replace call. The second records a workflow transition, either a transfer or a supervision, as
 * one database transaction. That transaction updates the instance, appends the action row,
 * optionally resets the linked business record to pending, and writes an audit entry. If any step
 * fails, everything is rolled back.
 */
using System.Data.Common;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Rebuilds stored result statistics from current operational data, and only does so when the
/// repository says a backfill is needed.
/// </summary>
internal sealed class AdminResultStatisticsBackfillService
{
    private readonly AdminOperationalSnapshotLoader _operationalSnapshotLoader;
    private readonly AdminWorkflowResultSnapshotLoader _resultSnapshotLoader;
    private readonly AdminResultRepository _repository;

    public AdminResultStatisticsBackfillService(
        AdminOperationalSnapshotLoader operationalSnapshotLoader,
        AdminWorkflowResultSnapshotLoader resultSnapshotLoader,
        AdminResultRepository repository)
    {
        _operationalSnapshotLoader = operationalSnapshotLoader;
        _resultSnapshotLoader = resultSnapshotLoader;
        _repository = repository;
    }

    public async Task EnsureAsync(CancellationToken cancellationToken)
    {
        // Returns early so the snapshot loads and per-exam queries only run when the repository
        // asks for a backfill.
        if (!await _repository.NeedsStatisticsBackfillAsync(cancellationToken))
        {
            return;
        }

        AdminOperationalSnapshot operational = await _operationalSnapshotLoader.LoadAsync(cancellationToken);
        List<AdminResultCalculation> calculations = [];
        foreach (OperationalExam exam in operational.Exams)
        {
            // Only registrations whose status is exactly "approved" count. An exam with none of
            // them is skipped and gets no calculation at all.
            OperationalRegistration[] registrations = operational.Registrations
                .Where(item => item.ExamId == exam.Id && item.Status == "approved")
                .ToArray();
            if (registrations.Length == 0)
            {
                continue;
            }

            // Persisted results are loaded once per exam that has approved registrations, so the
            // number of queries grows with the number of such exams.
            IReadOnlyList<AdminWorkflowResult> persisted = await _resultSnapshotLoader.LoadForExamAsync(
                exam.Id,
                cancellationToken);
            // The timestamp is read separately for each exam, so calculations from one run can
            // carry slightly different times. The format gives UTC to milliseconds with literal
            // 'T' and 'Z' characters.
            calculations.Add(AdminResultStatistics.Calculate(
                exam,
                registrations,
                persisted,
                DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'")));
        }

        // When no exam qualifies, the replace call is skipped and the stored statistics are not
        // touched.
        if (calculations.Count > 0)
        {
            await _repository.ReplaceStatisticsAsync(calculations, cancellationToken);
        }
    }
}

/// <summary>
/// Persists admin workflow transitions. Each call opens its own connection and transaction.
/// </summary>
internal sealed class AdminWorkflowRepository
{
    private readonly IRelationalConnectionFactory _connectionFactory;

    public AdminWorkflowRepository(IRelationalConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Passes a null business reset, so a transfer never changes the linked business record.
    /// </summary>
    public Task TransferAsync(
        AccountWorkflowInstance instance,
        AccountWorkflowAction action,
        AdminAuditEntry audit,
        CancellationToken cancellationToken) => ExecuteAsync(instance, action, null, audit, cancellationToken);

    /// <summary>
    /// Passing a null business skips the reset, just as a transfer does. A non-null business also
    /// reverts its linked record to pending inside the same transaction.
    /// </summary>
    public Task SuperviseAsync(
        AccountWorkflowInstance instance,
        AccountWorkflowAction action,
        WorkflowBusinessReset? business,
        AdminAuditEntry audit,
        CancellationToken cancellationToken) => ExecuteAsync(instance, action, business, audit, cancellationToken);

    /// <summary>
    /// Steps run in a fixed order: instance update, action insert, optional business reset, then
    /// audit insert. Because all four share one transaction, a failure at any point leaves none of
    /// them stored.
    /// </summary>
    private async Task ExecuteAsync(
        AccountWorkflowInstance instance,
        AccountWorkflowAction action,
        WorkflowBusinessReset? business,
        AdminAuditEntry audit,
        CancellationToken cancellationToken)
    {
        await using DbConnection connection = await _connectionFactory.OpenAsync(cancellationToken);
        // The transaction is disposed together with the connection when the call ends, whether it
        // was committed or not.
        await using DbTransaction transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // The returned row count is not examined, so an id that matches no row does not raise
            // an error here.
            await ExecuteAsync(connection, transaction, new SqlOperation(
                """
                UPDATE workflow_instances SET status = @status, current_step = @currentStep,
                  assignee_id = @assigneeId, completed_at = @completedAt WHERE id = @id
                """,
                [
                    new SqlParameterValue("@status", instance.Status),
                    new SqlParameterValue("@currentStep", instance.CurrentStep),
                    new SqlParameterValue("@assigneeId", instance.AssigneeId),
                    new SqlParameterValue("@completedAt", instance.CompletedAt),
                    new SqlParameterValue("@id", instance.Id)
                ]), cancellationToken);
            await ExecuteAsync(connection, transaction, new SqlOperation(
                """
                INSERT INTO workflow_actions (
                  id, instance_id, actor_id, action, note, from_assignee_id, to_assignee_id, created_at
                ) VALUES (
                  @id, @instanceId, @actorId, @action, @note, @fromAssigneeId, @toAssigneeId, @createdAt
                )
                """,
                [
                    new SqlParameterValue("@id", action.Id),
                    new SqlParameterValue("@instanceId", action.InstanceId),
                    new SqlParameterValue("@actorId", action.ActorId),
                    new SqlParameterValue("@action", action.Action),
                    new SqlParameterValue("@note", action.Note),
                    new SqlParameterValue("@fromAssigneeId", action.FromAssigneeId),
                    new SqlParameterValue("@toAssigneeId", action.ToAssigneeId),
                    new SqlParameterValue("@createdAt", action.CreatedAt)
                ]), cancellationToken);
            // The reset runs before the audit insert. An unsupported business type therefore
            // throws before any audit row is written.
            if (business is not null)
            {
                await ExecuteBusinessResetAsync(connection, transaction, business, cancellationToken);
            }
            await ExecuteAsync(connection, transaction, new SqlOperation(
                """
                INSERT INTO audit_logs (id, actor_id, action, detail, created_at)
                VALUES (@id, @actorId, @action, @detail, @createdAt)
                """,
                [
                    new SqlParameterValue("@id", audit.Id),
                    new SqlParameterValue("@actorId", audit.ActorId),
                    new SqlParameterValue("@action", audit.Action),
                    new SqlParameterValue("@detail", audit.Detail),
                    new SqlParameterValue("@createdAt", audit.CreatedAt)
                ]), cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // Rolls back everything written so far, then rethrows the original exception to the
            // caller.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Chooses the table to reset from the business type. Every branch sets status to 'pending',
    /// stores the note and clears reviewed_at, and only profile_change also clears reviewer_id. Any
    /// other type throws InvalidOperationException, which makes the caller roll back.
    /// </summary>
    private static Task ExecuteBusinessResetAsync(
        DbConnection connection,
        DbTransaction transaction,
        WorkflowBusinessReset business,
        CancellationToken cancellationToken)
    {
        return business.BusinessType switch
        {
            "profile_change" => ExecuteAsync(connection, transaction, new SqlOperation("""
                UPDATE candidate_profiles SET status = 'pending', review_note = @note,
                  reviewed_at = NULL, reviewer_id = NULL WHERE id = @id
                """, [new SqlParameterValue("@note", Optional(business.Note)), new SqlParameterValue("@id", business.BusinessId)]), cancellationToken),
            "registration_review" => ExecuteAsync(connection, transaction, new SqlOperation(
                "UPDATE registrations SET status = 'pending', review_note = @note, reviewed_at = NULL WHERE id = @id",
                [new SqlParameterValue("@note", Optional(business.Note)), new SqlParameterValue("@id", business.BusinessId)]), cancellationToken),
            "center_change" => ExecuteAsync(connection, transaction, new SqlOperation(
                "UPDATE center_change_requests SET status = 'pending', review_note = @note, reviewed_at = NULL WHERE id = @id",
                [new SqlParameterValue("@note", Optional(business.Note)), new SqlParameterValue("@id", business.BusinessId)]), cancellationToken),
            "candidate_account_batch" => ExecuteAsync(connection, transaction, new SqlOperation(
                "UPDATE candidate_account_batches SET status = 'pending', review_note = @note, reviewed_at = NULL WHERE id = @id",
                [new SqlParameterValue("@note", Optional(business.Note)), new SqlParameterValue("@id", business.BusinessId)]), cancellationToken),
            _ => throw new InvalidOperationException($"Unsupported workflow business type: {business.BusinessType}"),
        };
    }

    /// <summary>
    /// Runs one parameterised statement. It does not commit; the caller owns the transaction.
    /// </summary>
    private static async Task ExecuteAsync(
        DbConnection connection,
        DbTransaction transaction,
        SqlOperation operation,
        CancellationToken cancellationToken)
    {
        await using DbCommand command = connection.CreateCommand();
        // Binds the command to the open transaction. Without this it would run outside the
        // transaction, and many providers reject that.
        command.Transaction = transaction;
        command.CommandText = operation.Sql;
        foreach (SqlParameterValue parameter in operation.Parameters)
        {
            DbParameter value = command.CreateParameter();
            value.ParameterName = parameter.Name;
            // ADO.NET represents SQL NULL as DBNull.Value, so a null value such as a missing
            // completedAt is converted before binding.
            value.Value = parameter.Value ?? DBNull.Value;
            command.Parameters.Add(value);
        }

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Turns an empty note into null, so "" is stored as SQL NULL while any non-empty text is
    /// stored unchanged.
    /// </summary>
    private static string? Optional(string value) => value.Length == 0 ? null : value;

    /// <summary>
    /// Pairs SQL text with its parameters so that each statement can be passed to the shared
    /// executor as one value.
    /// </summary>
    private sealed record SqlOperation(string Sql, IReadOnlyList<SqlParameterValue> Parameters);

    private sealed record SqlParameterValue(string Name, object? Value);
}

/// <summary>
/// Identifies which business record a supervision resets and the review note it sets. BusinessType
/// must match one of the four cases in the switch.
/// </summary>
internal sealed record WorkflowBusinessReset(string BusinessType, string BusinessId, string Note);
