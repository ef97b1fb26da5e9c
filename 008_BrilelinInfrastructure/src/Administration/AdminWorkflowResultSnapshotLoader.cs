/*
 * Reads exam results from a relational database for administration screens, as either
 * per-registration summaries or per-subject results with their statistics. Each public method
 * forwards to one of two private loaders, which open their own connection, run one fixed SQL query
 * and map every row into a record. Optional exam and subject filters are bound as parameters, and
 * a missing filter is sent as SQL NULL so that it matches every row. The static column readers
 * turn provider values into .NET types using invariant culture.
 */
using System.Globalization;
using System.Data.Common;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Holds no state between calls apart from the connection factory, so calls do not depend on each
/// other's order.
/// </summary>
internal sealed class AdminWorkflowResultSnapshotLoader
{
    private readonly IRelationalConnectionFactory connectionFactory;
    public AdminWorkflowResultSnapshotLoader(IRelationalConnectionFactory connectionFactory) { this.connectionFactory = connectionFactory; }
    /// <summary>
    /// Passes null for both filters, so every result row is returned.
    /// </summary>
    public async Task<IReadOnlyList<AdminWorkflowResult>> LoadAsync(CancellationToken cancellationToken) => await LoadAsync(null, null, cancellationToken);
    /// <summary>
    /// The subject filter is optional and follows the token; leaving it null limits rows only by
    /// exam.
    /// </summary>
    public async Task<IReadOnlyList<AdminWorkflowResult>> LoadForExamAsync(string examId, CancellationToken cancellationToken, string subjectId = null) => await LoadAsync(examId, subjectId, cancellationToken);
    public async Task<IReadOnlyList<AdminRegistrationResultSummary>> LoadSummariesForExamAsync(string examId, CancellationToken cancellationToken) => await LoadSummariesAsync(examId, cancellationToken);
    public async Task<IReadOnlyList<AdminRegistrationResultSummary>> LoadSummariesAsync(CancellationToken cancellationToken) => await LoadSummariesAsync(null, cancellationToken);
    private async Task<IReadOnlyList<AdminRegistrationResultSummary>> LoadSummariesAsync(string examId, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // The query is sorted by registration_id so that repeated loads list rows in the same
        // order.
        command.CommandText = "SELECT registration_id, exam_id, published_subject_count, subject_count, complete,\n  total_score, full_score, score_ratio, total_rank, cohort_size, rank_percent,\n  qualified, cutoff_rank, calculated_at\nFROM registration_result_summaries\nWHERE (@examId IS NULL OR exam_id = @examId) ORDER BY registration_id";
        // A null examId makes "@examId IS NULL" true, which turns the filter off. For example,
        // "E1" keeps only rows with exam_id E1.
        AddParameter(command, "@examId", examId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Count columns that read as NULL become 0, while rank, cutoff, percent and qualified stay
        // null, so missing data is kept apart from a zero value.
        var output = new List<AdminRegistrationResultSummary>();
        while (await reader.ReadAsync(cancellationToken)) output.Add(new AdminRegistrationResultSummary(Text(reader, "registration_id"), Text(reader, "exam_id"), Integer(reader, "published_subject_count") ?? 0, Integer(reader, "subject_count") ?? 0, Boolean(reader, "complete"), Number(reader, "total_score"), Number(reader, "full_score"), Number(reader, "score_ratio"), Integer(reader, "total_rank"), Integer(reader, "cohort_size") ?? 0, NullableNumber(reader, "rank_percent"), NullableBoolean(reader, "qualified"), Integer(reader, "cutoff_rank"), Text(reader, "calculated_at")));
        return output;
    }
    private async Task<IReadOnlyList<AdminWorkflowResult>> LoadAsync(string examId, string subjectId, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // The LEFT JOIN keeps results that have no statistics row. COALESCE takes the grade from
        // the statistics row and falls back to the result's own grade.
        command.CommandText = "SELECT result.id, result.registration_id, result.subject_id, result.score,\n  COALESCE(statistic.grade, result.grade) AS grade, result.published,\n  result.updated_at, result.published_at, statistic.subject_rank,\n  statistic.cohort_size, statistic.rank_percent, statistic.qualified,\n  statistic.pass_score, statistic.cutoff_rank\nFROM results result\nJOIN registrations registration ON registration.id = result.registration_id\nLEFT JOIN result_statistics statistic ON statistic.result_id = result.id\nWHERE (@examId IS NULL OR registration.exam_id = @examId)\n  AND (@subjectId IS NULL OR result.subject_id = @subjectId)\nORDER BY result.id";
        AddParameter(command, "@examId", examId);
        AddParameter(command, "@subjectId", subjectId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // For a result without statistics, Rank, RankPercent, Qualified, PassScore and CutoffRank
        // are null and CohortSize is 0.
        var output = new List<AdminWorkflowResult>();
        while (await reader.ReadAsync(cancellationToken)) output.Add(new AdminWorkflowResult(Text(reader, "id"), Text(reader, "registration_id"), Text(reader, "subject_id"), Number(reader, "score"), Text(reader, "grade"), Boolean(reader, "published"), Optional(reader, "updated_at"), Optional(reader, "published_at")) { Rank = Integer(reader, "subject_rank"), CohortSize = Integer(reader, "cohort_size") ?? 0, RankPercent = NullableNumber(reader, "rank_percent"), Qualified = NullableBoolean(reader, "qualified"), PassScore = NullableNumber(reader, "pass_score"), CutoffRank = Integer(reader, "cutoff_rank") });
        return output;
    }
    /// <summary>
    /// A C# null is replaced with DBNull.Value so that the database receives SQL NULL, which the IS
    /// NULL checks in both queries depend on.
    /// </summary>
    private static void AddParameter(DbCommand command, string name, object value) { var parameter = command.CreateParameter(); parameter.ParameterName = name; parameter.Value = value ?? DBNull.Value; command.Parameters.Add(parameter); }
    /// <summary>
    /// The ?? fallback gives an empty string rather than null.
    /// </summary>
    private static string Text(DbDataReader reader, string name) => Convert.ToString(reader.GetValue(reader.GetOrdinal(name)), CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// No DBNull check is made here; NullableNumber is the reader for columns that may be NULL.
    /// </summary>
    private static double Number(DbDataReader reader, string name) => Convert.ToDouble(reader.GetValue(reader.GetOrdinal(name)), CultureInfo.InvariantCulture);
    private static double? NullableNumber(DbDataReader reader, string name) { var ordinal = reader.GetOrdinal(name); return reader.IsDBNull(ordinal) ? null : Convert.ToDouble(reader.GetValue(ordinal), CultureInfo.InvariantCulture); }
    private static int? Integer(DbDataReader reader, string name) { var ordinal = reader.GetOrdinal(name); return reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture); }
    /// <summary>
    /// The value is read as an integer, so 0 gives false and any other value, such as 1 or -1,
    /// gives true.
    /// </summary>
    private static bool Boolean(DbDataReader reader, string name) => Convert.ToInt64(reader.GetValue(reader.GetOrdinal(name)), CultureInfo.InvariantCulture) != 0;
    private static bool? NullableBoolean(DbDataReader reader, string name) { var ordinal = reader.GetOrdinal(name); return reader.IsDBNull(ordinal) ? null : Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture) != 0; }
    /// <summary>
    /// Unlike Text, this returns null for a NULL column instead of a string.
    /// </summary>
    private static string Optional(DbDataReader reader, string name) { var ordinal = reader.GetOrdinal(name); return reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture); }
}
