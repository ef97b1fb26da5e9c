/*
 * Writes administrator changes to exams, their subjects and the audit log in a relational
 * database. Each public create, update or archive call opens its own connection and transaction.
 * It runs parameterised statements through one shared executor, adds one audit row and commits, so
 * the exam change and its audit entry are stored together or not at all. Any failure rolls the
 * transaction back and rethrows the exception. The cache region named public is invalidated only
 * after a successful commit, so readers of that cache don't keep old exam data.
 */
using System.Data.Common;
using Brilelin.Infrastructure.Caching;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Infrastructure.Administration;

internal sealed class AdminExamRepository
{
    /// <summary>
    /// Supplies a new open connection for each public operation; that connection is disposed when
    /// the operation finishes.
    /// </summary>
    private readonly IRelationalConnectionFactory _connectionFactory;
    private readonly IApplicationCache _cache;

    public AdminExamRepository(IRelationalConnectionFactory connectionFactory, IApplicationCache cache)
    {
        _connectionFactory = connectionFactory;
        _cache = cache;
    }

    /// <summary>
    /// A new exam always has its subjects inserted, and because isNew is true no delete of existing
    /// subject rows is issued first.
    /// </summary>
    public Task CreateAsync(ManagedExam exam, AdminAuditEntry audit, CancellationToken cancellationToken) => SaveAsync(exam, true, true, audit, cancellationToken);
    /// <summary>
    /// With replaceSubjects false, only the exam row and the audit row are written, and existing
    /// subject rows stay as they are.
    /// </summary>
    public Task UpdateAsync(ManagedExam exam, bool replaceSubjects, AdminAuditEntry audit, CancellationToken cancellationToken) => SaveAsync(exam, replaceSubjects, false, audit, cancellationToken);

    public async Task ArchiveAsync(ManagedExam exam, AdminAuditEntry audit, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // The archived_at IS NULL guard leaves an already archived exam unchanged. The
            // affected row count isn't checked, so in that case no error is raised and the audit
            // row is still written.
            await ExecuteAsync(connection, transaction, new SqlOperation(@"UPDATE exams SET status = @status, archived_at = @archivedAt, archived_by = @archivedBy WHERE id = @id AND archived_at IS NULL",
            [
                new SqlParameterValue("@status", exam.Status),
                new SqlParameterValue("@archivedAt", exam.ArchivedAt),
                new SqlParameterValue("@archivedBy", exam.ArchivedBy),
                new SqlParameterValue("@id", exam.Id),
            ]), cancellationToken);
            await InsertAuditAsync(connection, transaction, audit, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
        // Reached only after commit, because the catch block rethrows, so a failed archive leaves
        // the cache as it was.
        await _cache.InvalidateAsync("public");
    }

    private async Task SaveAsync(ManagedExam exam, bool replaceSubjects, bool isNew, AdminAuditEntry audit, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // Both statements take the same ExamParameters list, but the UPDATE refers only to
            // some of them, so archived_at, archived_by and created_at keep their stored values on
            // update.
            var examSql = isNew
                ? new SqlOperation(@"INSERT INTO exams (
  id, code, name, description, registration_start, registration_end, exam_start, exam_end,
  admit_download_start, admit_download_end, location, pass_policy, pass_value, status,
  archived_at, archived_by, created_at
) VALUES (
  @id, @code, @name, @description, @registrationStart, @registrationEnd, @examStart, @examEnd,
  @admitDownloadStart, @admitDownloadEnd, @location, @passPolicy, @passValue, @status,
  @archivedAt, @archivedBy, @createdAt
)", ExamParameters(exam))
                : new SqlOperation(@"UPDATE exams SET code = @code, name = @name, description = @description,
  registration_start = @registrationStart, registration_end = @registrationEnd,
  exam_start = @examStart, exam_end = @examEnd,
  admit_download_start = @admitDownloadStart, admit_download_end = @admitDownloadEnd,
  location = @location, pass_policy = @passPolicy, pass_value = @passValue, status = @status
WHERE id = @id", ExamParameters(exam));
            await ExecuteAsync(connection, transaction, examSql, cancellationToken);

            if (replaceSubjects)
            {
                // Replacing subjects on an existing exam first deletes all of its current subject
                // rows, then inserts the full list from exam.Subjects. An empty list therefore
                // leaves the exam with no subjects.
                if (!isNew) await ExecuteAsync(connection, transaction, new SqlOperation("DELETE FROM exam_subjects WHERE exam_id = @examId", [new SqlParameterValue("@examId", exam.Id)]), cancellationToken);
                foreach (var subject in exam.Subjects)
                {
                    // A null PassScore is stored as 0, and a PassRule of rank_percent is written
                    // as score_ratio while other rule values pass through unchanged. Order is
                    // stored in the position column.
                    await ExecuteAsync(connection, transaction, new SqlOperation(@"INSERT INTO exam_subjects (
  id, exam_id, name, subject_date, start_time, end_time, fee, full_score,
  pass_score, pass_rule, pass_value, position
) VALUES (
  @id, @examId, @name, @date, @start, @end, @fee, @fullScore,
  @passScore, @passRule, @passValue, @position
)", [
                        new SqlParameterValue("@id", subject.Id), new SqlParameterValue("@examId", exam.Id), new SqlParameterValue("@name", subject.Name),
                        new SqlParameterValue("@date", subject.Date), new SqlParameterValue("@start", subject.Start), new SqlParameterValue("@end", subject.End),
                        new SqlParameterValue("@fee", subject.Fee), new SqlParameterValue("@fullScore", subject.FullScore), new SqlParameterValue("@passScore", subject.PassScore ?? 0),
                        new SqlParameterValue("@passRule", subject.PassRule == "rank_percent" ? "score_ratio" : subject.PassRule), new SqlParameterValue("@passValue", subject.PassValue), new SqlParameterValue("@position", subject.Order),
                    ]), cancellationToken);
                }
            }
            // The audit row shares the transaction, so it commits only together with the exam and
            // subject writes.
            await InsertAuditAsync(connection, transaction, audit, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
        await _cache.InvalidateAsync("public");
    }

    /// <summary>
    /// Parameter names carry the @ prefix used in the SQL text. Values are taken as read from the
    /// exam, and nulls are converted later in ExecuteAsync.
    /// </summary>
    private static IReadOnlyList<SqlParameterValue> ExamParameters(ManagedExam exam) =>
    [
        new SqlParameterValue("@id", exam.Id), new SqlParameterValue("@code", exam.Code), new SqlParameterValue("@name", exam.Name), new SqlParameterValue("@description", exam.Description),
        new SqlParameterValue("@registrationStart", exam.RegistrationStart), new SqlParameterValue("@registrationEnd", exam.RegistrationEnd), new SqlParameterValue("@examStart", exam.ExamStart), new SqlParameterValue("@examEnd", exam.ExamEnd),
        new SqlParameterValue("@admitDownloadStart", exam.AdmitDownloadStart), new SqlParameterValue("@admitDownloadEnd", exam.AdmitDownloadEnd), new SqlParameterValue("@location", exam.Location), new SqlParameterValue("@passPolicy", exam.PassPolicy),
        new SqlParameterValue("@passValue", exam.PassValue), new SqlParameterValue("@status", exam.Status), new SqlParameterValue("@archivedAt", exam.ArchivedAt), new SqlParameterValue("@archivedBy", exam.ArchivedBy), new SqlParameterValue("@createdAt", exam.CreatedAt),
    ];

    /// <summary>
    /// Runs on the caller's connection and transaction rather than opening its own, which keeps the
    /// audit insert inside the same unit of work.
    /// </summary>
    private static Task InsertAuditAsync(DbConnection connection, DbTransaction transaction, AdminAuditEntry audit, CancellationToken cancellationToken) =>
        ExecuteAsync(connection, transaction, new SqlOperation(@"INSERT INTO audit_logs (id, actor_id, action, detail, created_at)
VALUES (@id, @actorId, @action, @detail, @createdAt)", [new SqlParameterValue("@id", audit.Id), new SqlParameterValue("@actorId", audit.ActorId), new SqlParameterValue("@action", audit.Action), new SqlParameterValue("@detail", audit.Detail), new SqlParameterValue("@createdAt", audit.CreatedAt)]), cancellationToken);

    /// <summary>
    /// Builds one command per operation, binds it to the given transaction, adds each parameter by
    /// name and executes it.
    /// </summary>
    private static async Task ExecuteAsync(DbConnection connection, DbTransaction transaction, SqlOperation operation, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // A command on a connection with an active transaction must be assigned to that
        // transaction so the statement takes part in its commit or rollback.
        command.Transaction = transaction;
        command.CommandText = operation.Sql;
        foreach (var parameter in operation.Parameters)
        {
            var item = command.CreateParameter();
            item.ParameterName = parameter.Name;
            // ADO.NET sends SQL NULL only for DBNull.Value, not for a C# null, so null values such
            // as ArchivedAt on a live exam become NULL columns.
            item.Value = parameter.Value ?? DBNull.Value;
            command.Parameters.Add(item);
        }
        // The returned row count is discarded, so success here means only that the statement ran
        // without throwing.
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Pairs SQL text with its parameter list so statements can be built as values and passed to
    /// ExecuteAsync.
    /// </summary>
    private sealed record SqlOperation(string Sql, IReadOnlyList<SqlParameterValue> Parameters);
    private sealed record SqlParameterValue(string Name, object? Value);
}
