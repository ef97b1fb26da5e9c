/*
 * Reads the admission number rules, the stored arrangement plans and the organization name over
 * one opened connection and returns them together as an AdminArrangementSnapshot. The queries run
 * one after another on that connection, and each command and reader is disposed before the next
 * starts. JSON text columns are parsed leniently: a NULL column or non-array JSON becomes an empty
 * list. Column helpers look values up by name and convert them with the invariant culture.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json.Nodes;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Width is null when the JSON object has no "width" key, and 0 when the key holds JSON null.
/// </summary>
internal sealed record AdmissionNumberSegment(string Source, string Label, int? Width);
internal sealed record StoredArrangementPlan(string Id, string ExamId, string NumberRuleId, string MixingScope, string RandomSeed, int CandidateCount, int CenterCount, int SubjectAssignmentCount, int SubjectCombinationCount, double SameSchoolCenterRate, IReadOnlyList<string> Warnings, string? GeneratedBy, string GeneratedAt);

internal sealed class AdminArrangementSnapshotLoader(IRelationalConnectionFactory connectionFactory)
{
    public async Task<AdminArrangementSnapshot> LoadAsync(CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        // Ordering by created_at then id keeps rule order stable when timestamps tie. The
        // backticks quote separator as an identifier, and NULL separator or example become empty
        // strings.
        IReadOnlyList<AdmissionNumberRule> rules = await QueryAsync(connection, "SELECT id, code, name, description, `separator`, segments_json, example, active, created_at\nFROM admission_number_rules ORDER BY created_at, id", reader => new AdmissionNumberRule(Text(reader, "id"), Text(reader, "code"), Text(reader, "name"), Text(reader, "description"), Optional(reader, "separator") ?? "", ParseSegments(Optional(reader, "segments_json")), Optional(reader, "example") ?? "", Boolean(reader, "active"), Text(reader, "created_at")), cancellationToken);
        // Plans come back newest first, with id breaking ties.
        IReadOnlyList<StoredArrangementPlan> plans = await QueryAsync(connection, "SELECT id, exam_id, number_rule_id, mixing_scope, random_seed, candidate_count, center_count,\n  subject_assignment_count, subject_combination_count, same_school_center_rate, warnings_json,\n  generated_by, generated_at\nFROM exam_arrangement_plans ORDER BY generated_at DESC, id", reader => new StoredArrangementPlan(Text(reader, "id"), Text(reader, "exam_id"), Text(reader, "number_rule_id"), Text(reader, "mixing_scope"), Text(reader, "random_seed"), Integer(reader, "candidate_count"), Integer(reader, "center_count"), Integer(reader, "subject_assignment_count"), Integer(reader, "subject_combination_count"), Number(reader, "same_school_center_rate"), ParseStrings(Optional(reader, "warnings_json")), Optional(reader, "generated_by"), Text(reader, "generated_at")), cancellationToken);
        await using var organizationCommand = connection.CreateCommand();
        organizationCommand.CommandText = "SELECT name FROM organization WHERE id = 1";
        // The fallback name is used both when no row with id 1 exists and when its name is NULL.
        var organization = await organizationCommand.ExecuteScalarAsync(cancellationToken) is { } value && value is not DBNull ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "考试服务平台" : "考试服务平台";
        return new AdminArrangementSnapshot(rules, plans, organization);
    }

    private static IReadOnlyList<AdmissionNumberSegment> ParseSegments(string? value)
    {
        try
        {
            JsonArray array = JsonNode.Parse(value ?? "[]") as JsonArray ?? [];
            // Non-object elements are skipped. For example,
            // [{"source":"s","width":4},{"label":"x"},5] yields ("s","",4) and ("","x",null).
            return array.OfType<JsonObject>().Select(item => new AdmissionNumberSegment(item["source"]?.GetValue<string>() ?? "", item["label"]?.GetValue<string>() ?? "", item.ContainsKey("width") ? item["width"]?.GetValue<int>() ?? 0 : null)).ToArray();
        }
        catch
        {
            // Any parse or type failure, such as a width given as a string, drops every segment
            // rather than only the bad one.
            return [];
        }
    }

    private static IReadOnlyList<string> ParseStrings(string? value)
    {
        try
        {
            JsonArray array = JsonNode.Parse(value ?? "[]") as JsonArray ?? [];
            // Null elements become empty strings, but a non-string element throws and empties the
            // whole list.
            return array.Select(item => item?.GetValue<string>() ?? "").ToArray();
        }
        catch
        {
            return [];
        }
    }

    private static async Task<IReadOnlyList<T>> QueryAsync<T>(DbConnection connection, string sql, Func<DbDataReader, T> map, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // The reader is disposed when this method returns, which frees the shared connection for
        // the next command.
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var output = new List<T>();
        while (await reader.ReadAsync(cancellationToken))
        {
            output.Add(map(reader));
        }

        return output;
    }

    /// <summary>
    /// A NULL column yields an empty string here, since DBNull converts to "".
    /// </summary>
    private static string Text(DbDataReader reader, string name) => Convert.ToString(reader.GetValue(reader.GetOrdinal(name)), CultureInfo.InvariantCulture) ?? "";
    private static string? Optional(DbDataReader reader, string name)
    {
        int index = reader.GetOrdinal(name);
        return reader.IsDBNull(index) ? null : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Unlike Text, this throws on NULL, because DBNull cannot convert to a number.
    /// </summary>
    private static int Integer(DbDataReader reader, string name) => Convert.ToInt32(reader.GetValue(reader.GetOrdinal(name)), CultureInfo.InvariantCulture);
    private static double Number(DbDataReader reader, string name) => Convert.ToDouble(reader.GetValue(reader.GetOrdinal(name)), CultureInfo.InvariantCulture);
    /// <summary>
    /// Booleans are read as integers, so any non-zero value counts as true.
    /// </summary>
    private static bool Boolean(DbDataReader reader, string name) => Convert.ToInt64(reader.GetValue(reader.GetOrdinal(name)), CultureInfo.InvariantCulture) != 0;
}
