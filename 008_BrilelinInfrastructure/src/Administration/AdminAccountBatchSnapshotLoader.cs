/*
 * Reads the whole admin account-batch state into one snapshot record: schools, classes, users,
 * batches and their items, workflow definitions, instances and actions, number rules and a preview
 * profile. LoadAsync opens one connection and runs each fixed query in turn through QueryAsync,
 * which maps every row with a lambda built from the Text, Optional, Boolean and Integer column
 * readers. Step and segment rows are read before their parent workflows and rules. They are
 * grouped by parent id into dictionaries and attached while the parents are mapped, so that query
 * order is required. Nothing is cached; each call reloads everything.
 */
using Brilelin.Infrastructure.Data;
namespace Brilelin.Infrastructure.Administration;
/// <summary>
/// Loads the admin account batch snapshot through a single dedicated connection with one fixed SQL
/// query per table. Workflow steps and number-rule segments are grouped in memory.
/// </summary>
internal sealed class AdminAccountBatchSnapshotLoader
{
    /// <summary>
    /// Source of the opened connection used by LoadAsync; it is the loader's only state.
    /// </summary>
    private IRelationalConnectionFactory connectionFactory;
    public AdminAccountBatchSnapshotLoader(IRelationalConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }
    public async Task<AdminAccountBatchSnapshot> LoadAsync(CancellationToken cancellationToken)
    {
        // The factory hands back a connection that is already open. The await using block below
        // disposes it after the last query, and also when a query throws or the token is
        // cancelled.
        var connection = await connectionFactory.OpenAsync(cancellationToken);
        await using (connection)
        {
            // Schools come sorted by name, then id. That order matters at the end, where the first
            // school becomes the fallback preview school. A NULL address becomes an empty string.
            var schools = await QueryAsync(connection,
                "SELECT id, name, code, address, is_source_school, is_admission_school, active FROM schools ORDER BY name, id",
                reader => new AdminSchool(Text(reader, "id"), Text(reader, "name"), Text(reader, "code"),
                    Optional(reader, "address") ?? "", Boolean(reader, "is_source_school"),
                    Boolean(reader, "is_admission_school"), Boolean(reader, "active")), cancellationToken);
            var classes = await QueryAsync(connection,
                "SELECT id, school_id, name, grade, active FROM school_classes ORDER BY school_id, grade, name, id",
                reader => new AdminClass(Text(reader, "id"), Text(reader, "school_id"), Text(reader, "name"),
                    Text(reader, "grade"), Boolean(reader, "active")), cancellationToken);
            var users = await QueryAsync(connection,
                "SELECT id, username, role, admin_level, school_id, class_id, display_name, candidate_number, active, must_change_password, totp_enabled, archived_at, created_at FROM users ORDER BY created_at, id",
                reader => new AdminUser(Text(reader, "id"), Text(reader, "username"), Text(reader, "role"),
                    Optional(reader, "admin_level"), Optional(reader, "school_id"), Optional(reader, "class_id"),
                    Text(reader, "display_name"), Optional(reader, "candidate_number"), Boolean(reader, "active"),
                    Boolean(reader, "must_change_password"), Boolean(reader, "totp_enabled"),
                    Optional(reader, "archived_at"), Text(reader, "created_at")), cancellationToken);
            // Newest batches come first, and ties on created_at are broken by id so the order is
            // stable.
            var batches = await QueryAsync(connection,
                "SELECT id, school_id, requested_by, status, review_note, created_at, reviewed_at FROM candidate_account_batches ORDER BY created_at DESC, id",
                reader => new AccountBatch(Text(reader, "id"), Text(reader, "school_id"),
                    Optional(reader, "requested_by"), Text(reader, "status"), Optional(reader, "review_note") ?? "",
                    Text(reader, "created_at"), Optional(reader, "reviewed_at")), cancellationToken);
            // Items are ordered by batch and then position, so the items of one batch appear
            // together in position order.
            var items = await QueryAsync(connection,
                "SELECT id, batch_id, class_id, position, candidate_number, initial_password, user_id, created_at FROM candidate_account_batch_items ORDER BY batch_id, position, id",
                reader => new AccountBatchItem(Text(reader, "id"), Text(reader, "batch_id"), Text(reader, "class_id"),
                    Integer(reader, "position"), Optional(reader, "candidate_number") ?? "",
                    Optional(reader, "initial_password") ?? "", Optional(reader, "user_id"),
                    Optional(reader, "created_at")), cancellationToken);
            // Steps are read before the workflows so they can be attached while each workflow row
            // is mapped. StepRow keeps the parent id beside the step only for the grouping below.
            var stepRows = await QueryAsync(connection,
                "SELECT id, workflow_id, name, admin_level, position FROM workflow_steps ORDER BY workflow_id, position, id",
                reader => new StepRow(Text(reader, "workflow_id"),
                    new AccountWorkflowStep(Text(reader, "id"), Text(reader, "name"), Text(reader, "admin_level"),
                        Integer(reader, "position"))), cancellationToken);
            // GroupBy keeps source order within each group, so every step array stays in position
            // order. Keys compare ordinally, so ids that differ only in case stay separate.
            var workflowSteps = stepRows.GroupBy(item => item.WorkflowId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Select(item => item.Step).ToArray(), StringComparer.Ordinal);
            var workflows = await QueryAsync(connection,
                "SELECT id, business_type, name, active, updated_by, updated_at FROM workflow_definitions ORDER BY business_type, id",
                reader =>
                {
                    var id = Text(reader, "id");
                    // A workflow with no step rows gets an empty array instead of null.
                    return new AccountWorkflow(id, Text(reader, "business_type"), Text(reader, "name"), Boolean(reader, "active"),
                        Optional(reader, "updated_by"), Text(reader, "updated_at"), workflowSteps.GetValueOrDefault(id) ?? []);
                }, cancellationToken);
            var instances = await QueryAsync(connection,
                "SELECT id, workflow_id, business_type, business_id, status, current_step, assignee_id, created_at, completed_at FROM workflow_instances ORDER BY created_at DESC, id",
                reader => new AccountWorkflowInstance(Text(reader, "id"), Text(reader, "workflow_id"),
                    Text(reader, "business_type"), Text(reader, "business_id"), Text(reader, "status"),
                    Integer(reader, "current_step"), Optional(reader, "assignee_id"), Text(reader, "created_at"),
                    Optional(reader, "completed_at")), cancellationToken);
            var actions = await QueryAsync(connection,
                "SELECT id, instance_id, actor_id, action, note, from_assignee_id, to_assignee_id, created_at FROM workflow_actions ORDER BY created_at, id",
                reader => new AccountWorkflowAction(Text(reader, "id"), Text(reader, "instance_id"),
                    Optional(reader, "actor_id"), Text(reader, "action"), Optional(reader, "note") ?? "",
                    Optional(reader, "from_assignee_id"), Optional(reader, "to_assignee_id"), Text(reader, "created_at")), cancellationToken);
            // Segments follow the same pattern as steps: they are loaded first, keyed by rule id,
            // and kept in position order by the query and by GroupBy.
            var segmentRows = await QueryAsync(connection,
                "SELECT id, rule_id, type, value, width, position FROM number_rule_segments ORDER BY rule_id, position, id",
                reader => new SegmentRow(Text(reader, "rule_id"),
                    new AccountNumberSegment(Text(reader, "id"), Text(reader, "type"), Optional(reader, "value") ?? "",
                        Integer(reader, "width"), Integer(reader, "position"))), cancellationToken);
            var ruleSegments = segmentRows.GroupBy(item => item.RuleId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Select(item => item.Segment).ToArray(), StringComparer.Ordinal);
            // Rules are listed with the most recently updated first. The separator column is
            // backtick-quoted in the SQL but read back under its plain name.
            var rules = await QueryAsync(connection,
                "SELECT id, name, `separator`, active, created_by, updated_at FROM number_rules ORDER BY updated_at DESC, id",
                reader =>
                {
                    var id = Text(reader, "id");
                    return new AccountNumberRule(id, Text(reader, "name"), Text(reader, "separator"), Boolean(reader, "active"),
                        Optional(reader, "created_by"), Text(reader, "updated_at"), ruleSegments.GetValueOrDefault(id) ?? []);
                }, cancellationToken);
            // All profiles are read, but only the first is kept, which is the one with the
            // earliest updated_at. With no rows, FirstOrDefault yields null.
            var profile = (await QueryAsync(connection, "SELECT gender, school_id FROM candidate_profiles ORDER BY updated_at, id",
                    reader => new PreviewProfile(Optional(reader, "gender") ?? "", Optional(reader, "school_id")), cancellationToken))
                .FirstOrDefault();
            // Without a profile, the gender falls back to the fixed literal and the school id to
            // the first school in name order, or null when there are no schools. A profile whose
            // school_id is NULL also takes the first school.
            return new AdminAccountBatchSnapshot(schools, classes, users, batches, items, workflows, instances, actions, rules,
                profile?.Gender ?? "女", profile?.SchoolId ?? schools.FirstOrDefault()?.Id);
        }
    }
    /// <summary>
    /// Runs one SQL text with no parameters and materialises every row through map into a list
    /// before returning.
    /// </summary>
    private static async Task<IReadOnlyList<T>> QueryAsync<T>(System.Data.Common.DbConnection connection, string sql,
        Func<System.Data.Common.DbDataReader, T> map, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // The reader is disposed when QueryAsync returns, so it is closed before the next query
        // opens another reader on the same connection.
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var output = new List<T>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // map reads the current row only and must not keep the reader, which moves on with the
            // next ReadAsync.
            output.Add(map(reader));
        }

        return output;
    }
    /// <summary>
    /// Reads a required column as text in invariant culture. A NULL value converts to an empty
    /// string, so a NULL name gives "".
    /// </summary>
    private static string Text(System.Data.Common.DbDataReader reader, string name)
        => Convert.ToString(reader.GetValue(reader.GetOrdinal(name)), System.Globalization.CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Unlike Text, keeps NULL distinct by returning null, so callers can pick their own default
    /// with ??.
    /// </summary>
    private static string? Optional(System.Data.Common.DbDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Treats any nonzero numeric value as true, so 1 or 2 give true and 0 gives false. Both
    /// integer flag columns and bool values work.
    /// </summary>
    private static bool Boolean(System.Data.Common.DbDataReader reader, string name)
        => Convert.ToInt64(reader.GetValue(reader.GetOrdinal(name)), System.Globalization.CultureInfo.InvariantCulture) != 0;
    /// <summary>
    /// Converts the column to int in invariant culture. A value outside the int range makes
    /// Convert.ToInt32 throw OverflowException.
    /// </summary>
    private static int Integer(System.Data.Common.DbDataReader reader, string name)
        => Convert.ToInt32(reader.GetValue(reader.GetOrdinal(name)), System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Pairs a step with its parent workflow id for grouping; it is no longer used once the
    /// dictionary is built.
    /// </summary>
    private sealed record StepRow(string WorkflowId, AccountWorkflowStep Step);
    private sealed record SegmentRow(string RuleId, AccountNumberSegment Segment);
    /// <summary>
    /// Holds only the two profile fields the snapshot uses as preview defaults.
    /// </summary>
    private sealed record PreviewProfile(string Gender, string? SchoolId);
}
