/*
 * Writes admin changes to exam results into a relational database. Each write method runs its
 * statements through TransactionAsync, so result rows, audit rows, workflow rows and recalculated
 * statistics commit or roll back together. SaveManyAsync and ReviewAppealAsync write their own
 * rows first and then hand any calculations to the private ReplaceStatisticsAsync. That method
 * clears an exam's statistic and summary rows and inserts the computed ones.
 * NeedsStatisticsBackfillAsync reads outside any transaction and reports whether any results or
 * approved registrations lack those computed rows. ExecuteAsync runs every statement with
 * parameters bound from SqlParameterValue records, sending null as SQL NULL.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Keeps no state besides the connection factory; each public method opens and disposes its own
/// connection, so no connection or transaction outlives a single call.
/// </summary>
internal sealed class AdminResultRepository
{
    /// <summary>
    /// Supplies a fresh open connection for every TransactionAsync call and for
    /// NeedsStatisticsBackfillAsync.
    /// </summary>
    private readonly IRelationalConnectionFactory _connectionFactory;

    public AdminResultRepository(IRelationalConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Wraps the single entry in a one-element list and passes no calculations, so no statistics
    /// are touched.
    /// </summary>
    public Task SaveAsync(ResultWrite entry, CancellationToken cancellationToken) =>
        SaveManyAsync([entry], cancellationToken);

    /// <summary>
    /// Saves the entry and replaces the calculation's exam statistics in the same transaction.
    /// </summary>
    public Task SaveAsync(
        ResultWrite entry,
        AdminResultCalculation calculation,
        CancellationToken cancellationToken) =>
        SaveManyAsync([entry], [calculation], cancellationToken);

    public async Task SaveManyAsync(
        IReadOnlyList<ResultWrite> entries,
        CancellationToken cancellationToken)
    {
        // Passes an empty calculation list, so only result rows and their audit rows are written.
        await SaveManyAsync(entries, [], cancellationToken);
    }

    public async Task SaveManyAsync(
        IReadOnlyList<ResultWrite> entries,
        IReadOnlyList<AdminResultCalculation> calculations,
        CancellationToken cancellationToken)
    {
        // All entries and calculations share one transaction: if the third entry's insert fails,
        // the first two entries and their audit rows are rolled back too.
        await TransactionAsync(async (connection, transaction) =>
        {
            foreach (var entry in entries)
            {
                var result = entry.Result;
                // IsNew picks INSERT or UPDATE; the UPDATE leaves registration_id and subject_id
                // as stored even though their parameters are still bound. Published is written as
                // 1 or 0.
                await ExecuteAsync(
                    connection,
                    transaction,
                    entry.IsNew
                        ? """
INSERT INTO results (
  id, registration_id, subject_id, score, grade, published, updated_at, published_at
) VALUES (
  @id, @registrationId, @subjectId, @score, @grade, @published, @updatedAt, @publishedAt
)
"""
                        : """
UPDATE results SET score = @score, grade = @grade, published = @published,
  updated_at = @updatedAt, published_at = @publishedAt WHERE id = @id
""",
                    [
                        new SqlParameterValue("@id", result.Id),
                        new SqlParameterValue("@registrationId", result.RegistrationId),
                        new SqlParameterValue("@subjectId", result.SubjectId),
                        new SqlParameterValue("@score", result.Score),
                        new SqlParameterValue("@grade", result.Grade),
                        new SqlParameterValue("@published", result.Published ? 1 : 0),
                        new SqlParameterValue("@updatedAt", result.UpdatedAt),
                        new SqlParameterValue("@publishedAt", result.PublishedAt)
                    ],
                    cancellationToken);
                // One audit row per entry, inside the same transaction, so an audit row only
                // persists if its result write commits.
                await InsertAuditAsync(connection, transaction, entry.Audit, cancellationToken);
            }
            // Runs after every result row is written, so metrics can refer to results inserted in
            // this same call. Because ReplaceStatisticsAsync also sets results.grade, a metric's
            // grade overwrites the grade just saved from the entry.
            foreach (var calculation in calculations)
            {
                await ReplaceStatisticsAsync(connection, transaction, calculation, cancellationToken);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Recalculates several exams in one transaction. If two calculations name the same exam, the
    /// later one wins, because each replacement first deletes that exam's rows.
    /// </summary>
    public async Task ReplaceStatisticsAsync(
        IReadOnlyList<AdminResultCalculation> calculations,
        CancellationToken cancellationToken)
    {
        await TransactionAsync(async (connection, transaction) =>
        {
            foreach (var calculation in calculations)
            {
                await ReplaceStatisticsAsync(connection, transaction, calculation, cancellationToken);
            }
        }, cancellationToken);
    }

    public async Task<bool> NeedsStatisticsBackfillAsync(CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Adds two counts: results with no result_statistics row, plus approved registrations with
        // no summary row. For example, 3 results and 2 registrations missing rows gives 5, so the
        // method returns true. Registrations with any other status are not counted.
        command.CommandText = """
SELECT
  (SELECT COUNT(*) FROM results result
     LEFT JOIN result_statistics statistic ON statistic.result_id = result.id
    WHERE statistic.result_id IS NULL) +
  (SELECT COUNT(*) FROM registrations registration
     LEFT JOIN registration_result_summaries summary ON summary.registration_id = registration.id
    WHERE registration.status = 'approved' AND summary.registration_id IS NULL)
""";
        var result = await command.ExecuteScalarAsync(cancellationToken);
        // Convert.ToInt64 accepts whatever numeric type the provider returns for the summed
        // counts.
        return Convert.ToInt64(result) > 0;
    }

    /// <summary>
    /// Updates every registration's feature_score and writes its audit row in one transaction. The
    /// affected-row count is ignored, so an unknown registration id changes nothing but still gets
    /// an audit row.
    /// </summary>
    public async Task SaveFeatureScoresAsync(
        IReadOnlyList<FeatureScoreWrite> entries,
        CancellationToken cancellationToken)
    {
        await TransactionAsync(async (connection, transaction) =>
        {
            foreach (var entry in entries)
            {
                await ExecuteAsync(
                    connection,
                    transaction,
                    "UPDATE registrations SET feature_score = @score WHERE id = @id",
                    [
                        new SqlParameterValue("@score", entry.Score),
                        new SqlParameterValue("@id", entry.RegistrationId)
                    ],
                    cancellationToken);
                await InsertAuditAsync(connection, transaction, entry.Audit, cancellationToken);
            }
        }, cancellationToken);
    }

    public async Task ReviewAppealAsync(
        AccountWorkflowInstance instance,
        AccountWorkflowAction action,
        AdminWorkflowResult? result,
        AdminResultCalculation? calculation,
        AdminAuditEntry audit,
        CancellationToken cancellationToken)
    {
        // Order inside the transaction: update the workflow instance, record the action,
        // optionally update the result, optionally replace statistics, then write the audit row.
        // Any failure rolls back all of them.
        await TransactionAsync(async (connection, transaction) =>
        {
            // Null assignee or completion values become SQL NULL through ExecuteAsync, so this
            // update can also clear those columns.
            await ExecuteAsync(
                connection,
                transaction,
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
                ],
                cancellationToken);
            await ExecuteAsync(
                connection,
                transaction,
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
                ],
                cancellationToken);
            // A null result skips the score change. When present, only score, grade and updated_at
            // are written; the published flag and published_at stay as stored.
            if (result is not null)
            {
                await ExecuteAsync(
                    connection,
                    transaction,
                    """
UPDATE results SET score = @score, grade = @grade, updated_at = @updatedAt
WHERE id = @id
""",
                    [
                        new SqlParameterValue("@score", result.Score),
                        new SqlParameterValue("@grade", result.Grade),
                        new SqlParameterValue("@updatedAt", result.UpdatedAt),
                        new SqlParameterValue("@id", result.Id)
                    ],
                    cancellationToken);
            }
            // Runs after the result update, so a metric covering this result sets its grade again
            // from the calculation.
            if (calculation is not null)
            {
                await ReplaceStatisticsAsync(connection, transaction, calculation, cancellationToken);
            }
            await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// Deletes first so a rerun never duplicates rows. Any result of the exam that is missing from
    /// Metrics loses its statistic row and gets none back, which NeedsStatisticsBackfillAsync will
    /// later count as missing. The caller supplies the transaction.
    /// </summary>
    private static async Task ReplaceStatisticsAsync(
        DbConnection connection,
        DbTransaction transaction,
        AdminResultCalculation calculation,
        CancellationToken cancellationToken)
    {
        // result_statistics has no exam column here, so rows are found by joining results to
        // registrations on the exam id.
        await ExecuteAsync(
            connection,
            transaction,
            """
DELETE FROM result_statistics
WHERE result_id IN (
  SELECT result.id FROM results result
  JOIN registrations registration ON registration.id = result.registration_id
  WHERE registration.exam_id = @examId
)
""",
            [new("@examId", calculation.ExamId)],
            cancellationToken);
        await ExecuteAsync(
            connection,
            transaction,
            "DELETE FROM registration_result_summaries WHERE exam_id = @examId",
            [new("@examId", calculation.ExamId)],
            cancellationToken);
        // Besides inserting the statistic row, each metric copies its grade onto the results row,
        // so both tables show the same grade after the commit.
        foreach (var metric in calculation.Metrics)
        {
            // Qualified is three-valued: null stays NULL, true becomes 1 and false becomes 0. The
            // same mapping is used for summaries below.
            await ExecuteAsync(
                connection,
                transaction,
                """
INSERT INTO result_statistics (
  result_id, subject_rank, cohort_size, rank_percent, grade, qualified,
  pass_score, cutoff_rank, calculated_at
) VALUES (
  @resultId, @rank, @cohortSize, @rankPercent, @grade, @qualified,
  @passScore, @cutoffRank, @calculatedAt
)
""",
                [
                    new SqlParameterValue("@resultId", metric.ResultId),
                    new SqlParameterValue("@rank", metric.Rank),
                    new SqlParameterValue("@cohortSize", metric.CohortSize),
                    new SqlParameterValue("@rankPercent", metric.RankPercent),
                    new SqlParameterValue("@grade", metric.Grade),
                    new SqlParameterValue("@qualified", metric.Qualified is null ? null : metric.Qualified.Value ? 1 : 0),
                    new SqlParameterValue("@passScore", metric.PassScore),
                    new SqlParameterValue("@cutoffRank", metric.CutoffRank),
                    new SqlParameterValue("@calculatedAt", metric.CalculatedAt)
                ],
                cancellationToken);
            await ExecuteAsync(
                connection,
                transaction,
                "UPDATE results SET grade = @grade WHERE id = @resultId",
                [new("@grade", metric.Grade), new("@resultId", metric.ResultId)],
                cancellationToken);
        }
        // One summary per registration; Complete is stored as 1 or 0, and the rank parameter fills
        // the total_rank column.
        foreach (var summary in calculation.Summaries)
        {
            await ExecuteAsync(
                connection,
                transaction,
                """
INSERT INTO registration_result_summaries (
  registration_id, exam_id, published_subject_count, subject_count, complete,
  total_score, full_score, score_ratio, total_rank, cohort_size, rank_percent,
  qualified, cutoff_rank, calculated_at
) VALUES (
  @registrationId, @examId, @publishedSubjectCount, @subjectCount, @complete,
  @totalScore, @fullScore, @scoreRatio, @rank, @cohortSize, @rankPercent,
  @qualified, @cutoffRank, @calculatedAt
)
""",
                [
                    new SqlParameterValue("@registrationId", summary.RegistrationId),
                    new SqlParameterValue("@examId", summary.ExamId),
                    new SqlParameterValue("@publishedSubjectCount", summary.PublishedSubjectCount),
                    new SqlParameterValue("@subjectCount", summary.SubjectCount),
                    new SqlParameterValue("@complete", summary.Complete ? 1 : 0),
                    new SqlParameterValue("@totalScore", summary.TotalScore),
                    new SqlParameterValue("@fullScore", summary.FullScore),
                    new SqlParameterValue("@scoreRatio", summary.ScoreRatio),
                    new SqlParameterValue("@rank", summary.Rank),
                    new SqlParameterValue("@cohortSize", summary.CohortSize),
                    new SqlParameterValue("@rankPercent", summary.RankPercent),
                    new SqlParameterValue("@qualified", summary.Qualified is null ? null : summary.Qualified.Value ? 1 : 0),
                    new SqlParameterValue("@cutoffRank", summary.CutoffRank),
                    new SqlParameterValue("@calculatedAt", summary.CalculatedAt)
                ],
                cancellationToken);
        }
    }

    /// <summary>
    /// Opens a connection, begins a transaction, runs the operation and commits. On any exception
    /// it rolls back and rethrows the original exception. The await using declarations dispose the
    /// transaction and then the connection after either path.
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
            // The commit sits inside the try, so a failing commit also leads to a rollback attempt
            // before the exception propagates.
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Writes one audit_logs row on the caller's connection and transaction, so the audit row
    /// commits or rolls back with the change it describes.
    /// </summary>
    private static Task InsertAuditAsync(
        DbConnection connection,
        DbTransaction transaction,
        AdminAuditEntry audit,
        CancellationToken cancellationToken) =>
        ExecuteAsync(
            connection,
            transaction,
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
            ],
            cancellationToken);

    /// <summary>
    /// Creates a new command for each statement, binds each parameter by name and runs it for its
    /// side effect only.
    /// </summary>
    private static async Task ExecuteAsync(
        DbConnection connection,
        DbTransaction transaction,
        string sql,
        IReadOnlyList<SqlParameterValue> parameters,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // The command must be enlisted in the open transaction. Providers such as SqlClient reject
        // commands on a connection with a pending transaction when the command does not carry it.
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var parameter in parameters)
        {
            var value = command.CreateParameter();
            value.ParameterName = parameter.Name;
            // ADO.NET treats a null parameter value as unset rather than as SQL NULL, so null is
            // replaced with DBNull.Value.
            value.Value = parameter.Value ?? DBNull.Value;
            command.Parameters.Add(value);
        }
        // The affected-row count is discarded, so an UPDATE or DELETE that matches no rows is not
        // reported.
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Pairs a parameter name with its value. A null value is allowed and becomes SQL NULL in
    /// ExecuteAsync.
    /// </summary>
    private sealed record SqlParameterValue(string Name, object? Value);
}
