using System.Data.Common;
using System.Text.Json.Nodes;
using Brilelin.Infrastructure.Caching;
using Brilelin.Infrastructure.Data;
using static Brilelin.Infrastructure.Data.SqlValue;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Reads and writes notices and the visibility of the system publications kept in
/// admission_records. Every write commits with its audit row, then clears the public cache.
/// </summary>
internal sealed class AdminNoticeRepository(IRelationalConnectionFactory connectionFactory, IApplicationCache cache)
{
    private const string NoticeColumns = "id, title, summary, content, category, pinned, status, publish_at, created_at, author";

    public async Task<AdminNoticeManagementSnapshot> LoadManagementAsync(CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        // Ordering on id as well keeps the order stable when created_at values tie.
        var notices = await QueryAsync(connection, $"SELECT {NoticeColumns} FROM notices ORDER BY created_at, id", [], ReadNotice, cancellationToken);
        var records = await QueryAsync(
            connection,
            "SELECT id, kind, exam_id, user_id, school_id, status, payload_json, created_at, updated_at FROM admission_records ORDER BY created_at, id",
            [],
            reader => new AdminPublicationRecord(
                reader.GetString(0),
                reader.GetString(1),
                Optional(reader, 2)!,
                Optional(reader, 3)!,
                Optional(reader, 4)!,
                reader.GetString(5),
                JsonNode.Parse(Optional(reader, 6) ?? "{}") as JsonObject ?? [],
                reader.GetString(7),
                reader.GetString(8)),
            cancellationToken);
        // Ids must be unique here, because ToDictionary throws on a repeated id.
        var exams = await QueryAsync(connection, "SELECT id, name FROM exams", [], reader => (reader.GetString(0), reader.GetString(1)), cancellationToken);
        var schools = await QueryAsync(connection, "SELECT id, name FROM schools", [], reader => (reader.GetString(0), reader.GetString(1)), cancellationToken);
        return new AdminNoticeManagementSnapshot(
            notices,
            records,
            exams.ToDictionary(item => item.Item1, item => item.Item2, StringComparer.Ordinal),
            schools.ToDictionary(item => item.Item1, item => item.Item2, StringComparer.Ordinal));
    }

    public async Task<AdminNotice?> FindAsync(string id, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        var found = await QueryAsync(connection, $"SELECT {NoticeColumns} FROM notices WHERE id = @id", [new SqlValue("@id", id)], ReadNotice, cancellationToken);
        // No match gives null.
        return found.FirstOrDefault();
    }

    public Task CreateAsync(AdminNotice notice, AdminAuditEntry audit, CancellationToken cancellationToken)
        => WriteAsync(
            """
            INSERT INTO notices (id, title, summary, content, category, pinned, status, publish_at, created_at, author)
            VALUES (@id, @title, @summary, @content, @category, @pinned, @status, @publishAt, @createdAt, @author)
            """,
            NoticeValues(notice),
            audit,
            cancellationToken);

    /// <summary>
    /// created_at and author are not in the SET list, so an update keeps the stored values even
    /// though NoticeValues passes them.
    /// </summary>
    public Task UpdateAsync(AdminNotice notice, AdminAuditEntry audit, CancellationToken cancellationToken)
        => WriteAsync(
            """
            UPDATE notices SET title = @title, summary = @summary, content = @content, category = @category,
              pinned = @pinned, status = @status, publish_at = @publishAt
            WHERE id = @id
            """,
            NoticeValues(notice),
            audit,
            cancellationToken);

    /// <summary>
    /// Only the payload and updated_at change. Kind, status and the other columns stay as stored.
    /// </summary>
    public Task UpdatePublicationAsync(AdminPublicationRecord record, AdminAuditEntry audit, CancellationToken cancellationToken)
        => WriteAsync(
            "UPDATE admission_records SET payload_json = @payload, updated_at = @updatedAt WHERE id = @id",
            [new SqlValue("@payload", record.Payload.ToJsonString()), new SqlValue("@updatedAt", record.UpdatedAt), new SqlValue("@id", record.Id)],
            audit,
            cancellationToken);

    private static SqlValue[] NoticeValues(AdminNotice notice) =>
    [
        new("@id", notice.Id),
        new("@title", notice.Title),
        new("@summary", notice.Summary),
        new("@content", notice.Content),
        new("@category", notice.Category),
        new("@pinned", notice.Pinned ? 1 : 0),
        new("@status", notice.Status),
        new("@publishAt", notice.PublishAt),
        new("@createdAt", notice.CreatedAt),
        new("@author", notice.Author)
    ];

    private static AdminNotice ReadNotice(DbDataReader reader) => new(
        reader.GetString(0),
        reader.GetString(1),
        Optional(reader, 2) ?? "",
        Optional(reader, 3) ?? "",
        Optional(reader, 4) ?? "",
        Convert.ToInt64(reader.GetValue(5)) != 0,
        reader.GetString(6),
        Optional(reader, 7)!,
        reader.GetString(8),
        Optional(reader, 9) ?? "");

    private static string? Optional(DbDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    private async Task WriteAsync(string sql, IReadOnlyList<SqlValue> values, AdminAuditEntry audit, CancellationToken cancellationToken)
    {
        await using (var connection = await connectionFactory.OpenAsync(cancellationToken))
        await using (var transaction = await connection.BeginTransactionAsync(cancellationToken))
        {
            try
            {
                await ExecuteAsync(connection, transaction, sql, values, cancellationToken);
                await ExecuteAsync(
                    connection,
                    transaction,
                    "INSERT INTO audit_logs (id, actor_id, action, detail, created_at) VALUES (@id, @actorId, @action, @detail, @createdAt)",
                    [new("@id", audit.Id), new("@actorId", audit.ActorId), new("@action", audit.Action), new("@detail", audit.Detail), new("@createdAt", audit.CreatedAt)],
                    cancellationToken);
                // The change and its audit row commit together or not at all.
                await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                // Any failure, cancellation included, rolls back both statements before the
                // exception is rethrown.
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }
        }
        // This runs only after a successful commit, because a failure rethrows before reaching
        // here. The connection is already disposed at this point.
        await cache.InvalidateAsync("public");
    }

    private static async Task ExecuteAsync(DbConnection connection, DbTransaction transaction, string sql, IReadOnlyList<SqlValue> values, CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(connection, sql, values);
        // Without this, the command would run outside the open transaction.
        command.Transaction = transaction;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
