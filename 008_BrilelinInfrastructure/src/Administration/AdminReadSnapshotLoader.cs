/*
 * Builds a read-only administrative snapshot from a relational database in one pass. LoadAsync
 * opens a single connection and runs a fixed series of SELECT statements through QueryAsync,
 * mapping each row into a record with small typed column helpers. Subjects are read before exams
 * because ReadExam attaches each exam's subject list from a dictionary keyed by exam id. Two
 * scalar queries then add the published notice count and the self-registration flag. All the lists
 * and values are returned together as one AdminReadSnapshot.
 */
using System.Data.Common;
using System.Globalization;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Each LoadAsync call opens its own connection from the factory and disposes it before returning,
/// so no database state is kept between calls.
/// </summary>
internal sealed class AdminReadSnapshotLoader(IRelationalConnectionFactory connectionFactory)
{
    public async Task<AdminReadSnapshot> LoadAsync(CancellationToken cancellationToken)
    {
        // Every query below shares this connection and runs one after another. Each QueryAsync
        // drains and disposes its reader before returning, so no command starts while another
        // reader is still open.
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        var schools = await QueryAsync(connection,
            "SELECT id, name, code, address, is_source_school, is_admission_school, active FROM schools ORDER BY name, id",
            reader => new AdminSchool(
                Text(reader, "id"),
                Text(reader, "name"),
                Text(reader, "code"),
                Optional(reader, "address") ?? string.Empty,
                Boolean(reader, "is_source_school"),
                Boolean(reader, "is_admission_school"),
                Boolean(reader, "active")),
            cancellationToken);
        var classes = await QueryAsync(connection,
            "SELECT id, school_id, name, grade, active FROM school_classes ORDER BY school_id, grade, name, id",
            reader => new AdminClass(Text(reader, "id"), Text(reader, "school_id"), Text(reader, "name"), Text(reader, "grade"), Boolean(reader, "active")),
            cancellationToken);
        var users = await QueryAsync(connection,
            "SELECT id, username, role, admin_level, school_id, class_id, display_name, candidate_number, active, must_change_password, totp_enabled, archived_at, created_at FROM users ORDER BY created_at, id",
            reader => new AdminUser(
                Text(reader, "id"),
                Text(reader, "username"),
                Text(reader, "role"),
                Optional(reader, "admin_level"),
                Optional(reader, "school_id"),
                Optional(reader, "class_id"),
                Text(reader, "display_name"),
                Optional(reader, "candidate_number"),
                Boolean(reader, "active"),
                Boolean(reader, "must_change_password"),
                Boolean(reader, "totp_enabled"),
                Optional(reader, "archived_at"),
                Text(reader, "created_at")),
            cancellationToken);
        // The rows are ordered by updated_at even though that column is not read into the record.
        var profiles = await QueryAsync(connection,
            "SELECT id, user_id, school_id, class_id, status FROM candidate_profiles ORDER BY updated_at, id",
            reader => new AdminProfile(Text(reader, "id"), Text(reader, "user_id"), Optional(reader, "school_id"), Optional(reader, "class_id"), Text(reader, "status")),
            cancellationToken);
        var registrations = await QueryAsync(connection,
            "SELECT id, user_id, exam_id, status, payment_status FROM registrations ORDER BY created_at, id",
            reader => new AdminRegistration(Text(reader, "id"), Text(reader, "user_id"), Text(reader, "exam_id"), Text(reader, "status"), Text(reader, "payment_status")),
            cancellationToken);
        var subjectRows = await QueryAsync(connection,
            "SELECT id, exam_id, name, subject_date, start_time, end_time, fee, full_score, pass_score, pass_rule, pass_value, position FROM exam_subjects ORDER BY exam_id, position, id",
            ReadSubject,
            cancellationToken);
        // GroupBy keeps the query's row order inside each group, so each exam's subjects stay
        // sorted by position and then id. Keys are compared ordinally, so exam ids must match
        // exactly. An exam with no subjects has no key here and gets an empty array in ReadExam.
        var subjectsByExam = subjectRows.GroupBy(item => item.ExamId).ToDictionary(group => group.Key, group => (IReadOnlyList<AdminSubject>)group.Select(item => item.Subject).ToArray(), StringComparer.Ordinal);
        var exams = await QueryAsync(connection,
            "SELECT id, code, name, description, registration_start, registration_end, exam_start, exam_end, admit_download_start, admit_download_end, location, pass_policy, pass_value, status, archived_at, archived_by, created_at FROM exams ORDER BY created_at, id",
            reader => ReadExam(reader, subjectsByExam),
            cancellationToken);
        // Workflow instances, center changes and batches are listed newest first, while most other
        // tables are listed oldest first.
        var instances = await QueryAsync(connection,
            "SELECT id, business_type, business_id, status, assignee_id FROM workflow_instances ORDER BY created_at DESC, id",
            reader => new AdminWorkflowInstance(Text(reader, "id"), Text(reader, "business_type"), Text(reader, "business_id"), Text(reader, "status"), Optional(reader, "assignee_id")),
            cancellationToken);
        var centerChanges = await QueryAsync(connection,
            "SELECT id, school_id FROM center_change_requests ORDER BY created_at DESC, id",
            reader => new AdminScopeBusiness(Text(reader, "id"), Text(reader, "school_id")),
            cancellationToken);
        var batches = await QueryAsync(connection,
            "SELECT id, school_id FROM candidate_account_batches ORDER BY created_at DESC, id",
            reader => new AdminScopeBusiness(Text(reader, "id"), Text(reader, "school_id")),
            cancellationToken);
        var results = await QueryAsync(connection,
            "SELECT id, registration_id FROM results ORDER BY id",
            reader => new AdminResultScope(Text(reader, "id"), Text(reader, "registration_id")),
            cancellationToken);
        var logs = await QueryAsync(connection,
            "SELECT id, actor_id, action, detail, created_at FROM audit_logs ORDER BY created_at DESC, id DESC",
            reader => new AdminAuditLog(Text(reader, "id"), Optional(reader, "actor_id"), Text(reader, "action"), Text(reader, "detail"), Text(reader, "created_at")),
            cancellationToken);
        var centerSchoolIds = await QueryAsync(connection,
            "SELECT school_id FROM test_centers ORDER BY school_id, name, id",
            reader => Text(reader, "school_id"),
            cancellationToken);
        // COUNT(*) always returns one row, so the result is zero rather than null when there are
        // no published notices.
        var noticeCount = await ScalarIntAsync(connection, "SELECT COUNT(*) FROM notices WHERE status = 'published'", cancellationToken);
        // If schema_metadata has no row with id 1, ExecuteScalar returns null and Convert.ToInt32
        // turns it into 0, so self-registration reads as disabled.
        var selfRegistrationEnabled = await ScalarIntAsync(connection, "SELECT self_registration_enabled FROM schema_metadata WHERE id = 1", cancellationToken) != 0;
        return new AdminReadSnapshot(schools, classes, users, profiles, registrations, exams, instances, centerChanges, batches, results, logs, centerSchoolIds, noticeCount, selfRegistrationEnabled);
    }

    /// <summary>
    /// Fills in defaults for missing columns. If full_score, pass_rule, pass_value and pass_score
    /// are all NULL, the subject gets a score of 150 and the rule fixed_score, and its pass value
    /// is 150 × 0.6 = 90. The legacy rule name score_ratio is read as rank_percent.
    /// </summary>
    private static SubjectRow ReadSubject(DbDataReader reader)
    {
        var score = Number(reader, "full_score", 150);
        var rule = Optional(reader, "pass_rule") ?? "fixed_score";
        var normalizedRule = rule == "score_ratio" ? "rank_percent" : rule;
        // pass_value takes precedence, then pass_score, then 60% of the full score. For example, a
        // NULL pass_value with pass_score 80 gives 80.
        var passValue = Number(reader, "pass_value", NullableNumber(reader, "pass_score") ?? score * .6);
        // Only the fixed_score rule gets a pass score, rounded to two decimals away from zero, so
        // 72.125 becomes 72.13. Every other rule gets null.
        return new SubjectRow(Text(reader, "exam_id"), new AdminSubject(
            Text(reader, "id"),
            Text(reader, "name"),
            Text(reader, "subject_date"),
            Text(reader, "start_time"),
            Text(reader, "end_time"),
            Number(reader, "fee"),
            score,
            normalizedRule,
            passValue,
            normalizedRule == "fixed_score" ? Math.Round(passValue, 2, MidpointRounding.AwayFromZero) : null,
            Integer(reader, "position")));
    }

    /// <summary>
    /// The pass policy defaults to rank_percent, and score_ratio is also mapped to rank_percent. A
    /// NULL pass_value becomes 60. The subject list comes from the dictionary that was built
    /// earlier, keyed by this exam's id.
    /// </summary>
    private static AdminExam ReadExam(DbDataReader reader, IReadOnlyDictionary<string, IReadOnlyList<AdminSubject>> subjects)
    {
        var id = Text(reader, "id");
        var policy = Optional(reader, "pass_policy") ?? "rank_percent";
        return new AdminExam(
            id,
            Text(reader, "code"),
            Text(reader, "name"),
            Text(reader, "description"),
            Text(reader, "registration_start"),
            Text(reader, "registration_end"),
            Text(reader, "exam_start"),
            Text(reader, "exam_end"),
            Text(reader, "admit_download_start"),
            Text(reader, "admit_download_end"),
            Text(reader, "location"),
            policy == "score_ratio" ? "rank_percent" : policy,
            Number(reader, "pass_value", 60),
            Text(reader, "status"),
            Optional(reader, "archived_at"),
            Optional(reader, "archived_by"),
            Text(reader, "created_at"),
            subjects.GetValueOrDefault(id) ?? Array.Empty<AdminSubject>());
    }

    /// <summary>
    /// Reads every row into memory before returning, and an empty result gives an empty list. map
    /// is called once per row while the reader sits on that row, so it must read its columns right
    /// away and must not keep the reader.
    /// </summary>
    private static async Task<IReadOnlyList<T>> QueryAsync<T>(DbConnection connection, string sql, Func<DbDataReader, T> map, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var output = new List<T>();
        while (await reader.ReadAsync(cancellationToken))
        {
            output.Add(map(reader));
        }
        return output;
    }

    /// <summary>
    /// A null scalar becomes 0 through Convert.ToInt32. A DBNull value cannot be converted to an
    /// integer and throws instead.
    /// </summary>
    private static async Task<int> ScalarIntAsync(DbConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A NULL column becomes an empty string, and other values are formatted with the invariant
    /// culture. Use Optional where NULL must stay distinguishable.
    /// </summary>
    private static string Text(DbDataReader reader, string name) => Convert.ToString(reader.GetValue(reader.GetOrdinal(name)), CultureInfo.InvariantCulture) ?? string.Empty;
    /// <summary>
    /// Returns null for NULL, so callers can apply their own default with ??.
    /// </summary>
    private static string? Optional(DbDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Any nonzero integer value reads as true. A NULL here throws, because DBNull cannot be
    /// converted to Int64.
    /// </summary>
    private static bool Boolean(DbDataReader reader, string name) => Convert.ToInt64(reader.GetValue(reader.GetOrdinal(name)), CultureInfo.InvariantCulture) != 0;
    private static int Integer(DbDataReader reader, string name) => Convert.ToInt32(reader.GetValue(reader.GetOrdinal(name)), CultureInfo.InvariantCulture);
    /// <summary>
    /// A NULL column yields the fallback, which is 0 unless the caller passes one. For example, a
    /// NULL fee gives 0.
    /// </summary>
    private static double Number(DbDataReader reader, string name, double fallback = 0)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? fallback : Convert.ToDouble(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Keeps NULL as null, so ReadSubject can chain to its next fallback.
    /// </summary>
    private static double? NullableNumber(DbDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? null : Convert.ToDouble(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Pairs each subject with its exam id so the subjects can be grouped by exam before the exams
    /// are read.
    /// </summary>
    private sealed record SubjectRow(string ExamId, AdminSubject Subject);
}
