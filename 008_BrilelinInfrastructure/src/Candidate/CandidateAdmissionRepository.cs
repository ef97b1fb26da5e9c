/*
 * Loads every admission record and school from a relational store into one snapshot, and replaces
 * a single admission record by deleting and reinserting it inside one transaction. Each public
 * method opens its own connection from the injected factory, so calls share no connection or
 * transaction state. Column values are read through two helpers that convert them to
 * invariant-culture strings. Writes bind every value as a parameter and turn null into a database
 * null.
 */
using System.Data.Common;
using System.Text.Json.Nodes;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Infrastructure.Candidate;

/// <summary>招生关系数据的关系型读取器与事务化原子替换写入器。</summary>
internal sealed class CandidateAdmissionRepository(IRelationalConnectionFactory connectionFactory)
{
    private readonly IRelationalConnectionFactory ado = connectionFactory;

    /// <summary>
    /// Runs two queries one after the other on the same connection: records first, then schools.
    /// Records are ordered by creation time and then by id, so rows with equal timestamps keep a
    /// stable order. Each reader is disposed at the end of its block before the next command runs.
    /// </summary>
    public async Task<CandidateAdmissionSnapshot> LoadAsync(CancellationToken cancellationToken)
    {
        await using var connection = await ado.OpenAsync(cancellationToken);
        var records = new List<CandidateAdmissionRecord>();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT id, kind, exam_id, user_id, school_id, status, payload_json, created_at, updated_at FROM admission_records ORDER BY created_at, id";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // The JSON text "null" parses to null and falls back to an empty object. Any other
                // JSON that is not an object makes AsObject throw.
                var payload = JsonNode.Parse(ReadString(reader, "payload_json"))?.AsObject() ?? [];
                records.Add(new CandidateAdmissionRecord(
                    ReadString(reader, "id"),
                    ReadString(reader, "kind"),
                    ReadString(reader, "exam_id"),
                    ReadOptionalString(reader, "user_id"),
                    ReadOptionalString(reader, "school_id"),
                    ReadString(reader, "status"),
                    payload,
                    ReadString(reader, "created_at"),
                    ReadString(reader, "updated_at")));
            }
        }

        var schools = new List<CandidateAdmissionSchool>();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT id, code, name FROM schools ORDER BY id";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                schools.Add(new CandidateAdmissionSchool(ReadString(reader, "id"), ReadString(reader, "code"), ReadString(reader, "name")));
            }
        }

        // Schools are keyed by id using ordinal comparison, so two school rows with the same id
        // make ToDictionary throw.
        return new CandidateAdmissionSnapshot(records, schools.ToDictionary(item => item.Id, StringComparer.Ordinal));
    }

    /// <summary>
    /// Works as an upsert by id. If no row exists yet, the delete affects zero rows and the insert
    /// still runs. Both steps commit or roll back together.
    /// </summary>
    public async Task SavePreferenceAsync(CandidateAdmissionRecord record, CancellationToken cancellationToken)
    {
        await using var connection = await ado.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            await using (var delete = connection.CreateCommand())
            {
                // Enlists the command in the transaction so that a rollback undoes the delete.
                delete.Transaction = transaction;
                delete.CommandText = "DELETE FROM admission_records WHERE id = @id";
                AddParameter(delete, "@id", record.Id);
                await delete.ExecuteNonQueryAsync(cancellationToken);
            }

            await using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = """
                    INSERT INTO admission_records (
                      id, kind, exam_id, user_id, school_id, status, payload_json, created_at, updated_at
                    ) VALUES (
                      @id, @kind, @examId, @userId, @schoolId, @status, @payload, @createdAt, @updatedAt
                    )
                    """;
                AddParameter(insert, "@id", record.Id);
                AddParameter(insert, "@kind", record.Kind);
                AddParameter(insert, "@examId", record.ExamId);
                AddParameter(insert, "@userId", record.UserId);
                AddParameter(insert, "@schoolId", record.SchoolId);
                AddParameter(insert, "@status", record.Status);
                // Stored as compact JSON text, which LoadAsync parses back into an object.
                AddParameter(insert, "@payload", record.Payload.ToJsonString());
                AddParameter(insert, "@createdAt", record.CreatedAt);
                AddParameter(insert, "@updatedAt", record.UpdatedAt);
                await insert.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // A failure in the delete, the insert or the commit rolls back the delete, so the
            // previous row is kept. The original exception is then rethrown.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    private static void AddParameter(DbCommand command, string name, object? value)
    {
        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        // Null optional values, such as a missing user or school id, are bound as DBNull because
        // ADO.NET does not treat a null Value as a database null.
        parameter.Value = value ?? DBNull.Value;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// A database null becomes an empty string. Numbers are formatted with the invariant culture,
    /// so 1.5 is read as "1.5" and not "1,5".
    /// </summary>
    private static string ReadString(DbDataReader reader, string name)
        => Convert.ToString(reader.GetValue(reader.GetOrdinal(name)), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Unlike ReadString, this keeps a database null as null, so optional ids are written back as
    /// DBNull on save.
    /// </summary>
    private static string? ReadOptionalString(DbDataReader reader, string name)
    {
        int ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal)
            ? null
            : Convert.ToString(reader.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);
    }
}
