/*
 * Computes, for one exam, a metric for each scored result and a summary for each approved
 * registration. Results are kept only when their registration is an approved one for the exam.
 * Each result is ranked within its subject against the published scores, then graded and checked
 * against the subject's pass rule. Registration totals cover the registration's subjects that the
 * exam defines. Complete registrations are ranked against others with the same subject set, and
 * the exam's pass policy sets their qualification. JSON fields are read leniently, falling back to
 * empty text or a default number.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Brilelin.Infrastructure.Administration;

internal static class AdminResultStatistics
{
    public static AdminResultCalculation Calculate(
        OperationalExam exam,
        IReadOnlyList<OperationalRegistration> registrations,
        IReadOnlyList<AdminWorkflowResult> results,
        string calculatedAt)
    {
        var approvedRegistrations = registrations
            .Where(item => item.ExamId == exam.Id && item.Status == "approved")
            .ToArray();
        var registrationById = approvedRegistrations
            .ToDictionary(item => item.Id, StringComparer.Ordinal);
        // Results are not filtered by exam id; they are kept only when their registration id
        // belongs to an approved registration of this exam.
        var scoredResults = results
            .Where(item => registrationById.ContainsKey(item.RegistrationId))
            .ToArray();
        // Subjects without an id are skipped; two subjects with the same id make ToDictionary
        // throw.
        var subjectById = exam.Subjects
            .Where(item => Text(item["id"]).Length > 0)
            .ToDictionary(item => Text(item["id"]), StringComparer.Ordinal);
        var resultsBySubject = scoredResults
            .GroupBy(item => item.SubjectId)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        var metrics = new List<AdminResultMetric>(scoredResults.Length);
        foreach (var entry in resultsBySubject)
        {
            // A result whose subject id is unknown to the exam gets a null subject, so Pass
            // applies the fixed_score default with a pass score of 0.
            var subject = subjectById.GetValueOrDefault(entry.Key);
            // Only published scores form the cohort, sorted descending because CountGreater's
            // binary search requires that order.
            var sortedScores = entry.Value
                .Where(item => item.Published)
                .Select(item => item.Score)
                .OrderByDescending(score => score)
                .ToArray();
            var cohortSize = sortedScores.Length;
            foreach (var result in entry.Value)
            {
                // An unpublished result is ranked as one extra member of the published cohort.
                // With published 90, 80, 70 and an unpublished 85, the cohort is 4 and the rank is
                // 1 + 1 = 2.
                var cohortIncludesCandidate = cohortSize + (result.Published ? 0 : 1);
                var rank = cohortIncludesCandidate == 0
                    ? (int?)null
                    : 1 + CountGreater(sortedScores, result.Score);
                // Rank as a share of the cohort: rank 2 of 4 gives 50.
                var rankPercent = rank is null
                    ? (double?)null
                    : Math.Round((double)rank.Value / cohortIncludesCandidate * 100, 2, MidpointRounding.AwayFromZero);
                // Unpublished results get a fixed placeholder text instead of a letter grade.
                var grade = result.Published && rank is not null ? Grade(rank.Value, cohortIncludesCandidate) : "待发布";
                var pass = Pass(subject, result.Score, rank, cohortIncludesCandidate);
                metrics.Add(new AdminResultMetric(
                    result.Id,
                    rank,
                    cohortIncludesCandidate,
                    rankPercent,
                    grade,
                    pass.Qualified,
                    pass.PassScore,
                    pass.CutoffRank,
                    calculatedAt));
            }
        }

        // Duplicate result ids make this ToDictionary throw.
        var metricByResultId = metrics.ToDictionary(item => item.ResultId, StringComparer.Ordinal);
        var resultsByRegistration = scoredResults
            .GroupBy(item => item.RegistrationId)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        var registrationStates = approvedRegistrations
            .Select(registration =>
            {
                // Sorting the registration's subject ids ordinally makes the joined SubjectKey
                // independent of their order in the registration data.
                var subjectIds = SubjectIds(registration)
                    .Where(subjectById.ContainsKey)
                    .OrderBy(item => item, StringComparer.Ordinal)
                    .ToArray();
                // If a subject has several published results, the last one in input order is used.
                var published = resultsByRegistration.GetValueOrDefault(registration.Id, Array.Empty<AdminWorkflowResult>())
                    .Where(item => item.Published && subjectIds.Contains(item.SubjectId, StringComparer.Ordinal))
                    .GroupBy(item => item.SubjectId)
                    .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
                // A registration with no known subjects is never complete.
                var complete = subjectIds.Length > 0 && subjectIds.All(published.ContainsKey);
                // Subjects without a published result add 0 to the total.
                var totalScore = Math.Round(subjectIds.Sum(subjectId => published.GetValueOrDefault(subjectId)?.Score ?? 0), 2, MidpointRounding.AwayFromZero);
                // A missing or non-numeric fullScore adds 0.
                var fullScore = Math.Round(subjectIds.Sum(subjectId => Number(subjectById[subjectId]["fullScore"])), 2, MidpointRounding.AwayFromZero);
                return new RegistrationState(
                    registration,
                    subjectIds,
                    published,
                    complete,
                    totalScore,
                    fullScore,
                    string.Join('|', subjectIds));
            })
            .ToArray();
        var rankByRegistration = new Dictionary<string, TotalRank>(StringComparer.Ordinal);
        // Totals are compared only among complete registrations with the same subject set, and
        // tied totals share the best rank: 250, 240, 240, 200 rank 1, 2, 2, 4.
        foreach (var group in registrationStates.Where(item => item.Complete).GroupBy(item => item.SubjectKey))
        {
            var descending = group.Select(item => item.TotalScore).OrderByDescending(score => score).ToArray();
            foreach (var item in group)
            {
                var rank = 1 + CountGreater(descending, item.TotalScore);
                rankByRegistration[item.Registration.Id] = new TotalRank(
                    rank,
                    descending.Length,
                    Math.Round((double)rank / descending.Length * 100, 2, MidpointRounding.AwayFromZero));
            }
        }

        var policy = Text(exam.Data["passPolicy"]);
        // An empty policy and score_ratio are both handled as rank_percent.
        if (policy is "" or "score_ratio") policy = "rank_percent";
        // A missing or non-numeric passValue becomes 0.
        var policyValue = Number(exam.Data["passValue"]);
        var summaries = registrationStates
            .Select(item =>
            {
                var summaryRank = rankByRegistration.GetValueOrDefault(item.Registration.Id);
                // Incomplete registrations and unrecognised policies leave qualified and the
                // cutoff null.
                bool? qualified = null;
                int? summaryCutoff = null;
                if (item.Complete)
                {
                    if (policy == "fixed_score") qualified = item.TotalScore >= policyValue;
                    else if (policy == "subject_scores") qualified = item.PublishedBySubject.Values.All(result =>
                    {
                        var metric = metricByResultId.GetValueOrDefault(result.Id);
                        // A missing or null per-subject pass value fails the subject.
                        return metric?.Qualified == true;
                    });
                    else if (policy == "rank_percent" && summaryRank is not null)
                    {
                        // The cutoff is rounded up and is at least 1. A cohort of 7 with passValue
                        // 30 gives ceil(2.1) = 3.
                        summaryCutoff = Math.Max(1, (int)Math.Ceiling(summaryRank.CohortSize * policyValue / 100));
                        qualified = summaryRank.Rank <= summaryCutoff.Value;
                    }
                }

                // This percentage is total score over full score, not a rank, and it is 0 when the
                // full score is 0.
                var rankPercent = item.FullScore > 0 ? Math.Round(item.TotalScore / item.FullScore * 100, 2, MidpointRounding.AwayFromZero) : 0;
                return new AdminRegistrationResultSummary(
                    item.Registration.Id,
                    exam.Id,
                    item.PublishedBySubject.Count,
                    item.SubjectIds.Length,
                    item.Complete,
                    item.TotalScore,
                    item.FullScore,
                    rankPercent,
                    summaryRank?.Rank,
                    summaryRank?.CohortSize ?? 0,
                    summaryRank?.RankPercent,
                    qualified,
                    summaryCutoff,
                    calculatedAt);
            })
            .ToArray();
        return new AdminResultCalculation(exam.Id, metrics, summaries);
    }

    /// <summary>
    /// Builds the display text for a subject's pass rule, using the same fields as Pass.
    /// rank_percent defaults to 60, and every other rule, including an empty one, is shown as a
    /// fixed score.
    /// </summary>
    public static string PassText(JsonObject? subject)
    {
        var rule = Text(subject?["passRule"]);
        if (rule == "none") return "不设单科线";
        if (rule == "rank_percent") return $"本科排名前 {Format(Number(subject?["passValue"], 60))}% 达线";
        return $"固定 {Format(Math.Round(Number(subject?["passValue"] ?? subject?["passScore"]), 2, MidpointRounding.AwayFromZero))} 分";
    }

    /// <summary>
    /// Shows at most two decimals with trailing zeros dropped, using invariant culture, so 12.50
    /// becomes "12.5".
    /// </summary>
    public static string Format(double value)
    {
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The score must be finite, lie between 0 and fullScore, and be a multiple of 0.5 within a
    /// small tolerance. So 7.5 passes, while 7.3 fails because 14.6 is not a whole number.
    /// </summary>
    public static bool IsValidScore(double score, double fullScore)
    {
        return double.IsFinite(score)
            && score >= 0
            && score <= fullScore
            && Math.Abs(score * 2 - Math.Round(score * 2, MidpointRounding.AwayFromZero)) < 0.0000001;
    }

    /// <summary>
    /// Decides the per-subject pass for one result. An empty rule means fixed_score, and none
    /// returns all nulls. rank_percent compares the rank with a cutoff taken from the cohort that
    /// includes the candidate.
    /// </summary>
    private static SubjectPass Pass(JsonObject? subject, double score, int? rank, int cohortSize)
    {
        var rule = Text(subject?["passRule"]);
        if (rule.Length == 0) rule = "fixed_score";
        if (rule == "none") return new SubjectPass(null, null, null);
        if (rule == "rank_percent")
        {
            // passValue defaults to 60, so a cohort of 4 gives ceil(2.4) = 3.
            var cutoff = Math.Max(1, (int)Math.Ceiling(cohortSize * Number(subject?["passValue"], 60) / 100.0));
            return new SubjectPass(rank <= cutoff, null, cutoff);
        }
        // passValue is used first and passScore only when passValue is absent or null. The value
        // is rounded to two decimals.
        var passScore = Math.Round(Number(subject?["passValue"] ?? subject?["passScore"]), 2, MidpointRounding.AwayFromZero);
        return new SubjectPass(score >= passScore, passScore, null);
    }

    private static int CountGreater(IReadOnlyList<double> descendingScores, double score)
    {
        // Descending insertion-point search keeps ranking and percentiles at
        // O(n log n) instead of repeatedly scanning the full cohort.
        var low = 0;
        // Returns the first index whose score is not greater than the target, which is the number
        // of strictly greater scores. For [90, 80, 80, 70] and 80 it returns 1.
        var high = descendingScores.Count;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (descendingScores[middle] > score) low = middle + 1;
            else high = middle;
        }
        return low;
    }

    /// <summary>
    /// Bands are cumulative cohort shares of 10, 25, 50, 70 and 90 percent, each cutoff rounded up
    /// and at least 1. For a cohort of 4 the cutoffs are 1, 1, 2, 3, 4, so ranks 1 to 4 get A+, B+,
    /// B, C.
    /// </summary>
    private static string Grade(int rank, int cohortSize)
    {
        int Cutoff(double ratio) => Math.Max(1, (int)Math.Ceiling(cohortSize * ratio));
        if (rank <= Cutoff(0.1)) return "A+";
        if (rank <= Cutoff(0.25)) return "A";
        if (rank <= Cutoff(0.5)) return "B+";
        if (rank <= Cutoff(0.7)) return "B";
        return rank <= Cutoff(0.9) ? "C" : "D";
    }

    private sealed record SubjectPass(bool? Qualified, double? PassScore, int? CutoffRank);

    private sealed record TotalRank(int Rank, int CohortSize, double RankPercent);

    /// <summary>
    /// SubjectKey is the sorted subject ids joined with '|', used as the grouping key for total
    /// ranking.
    /// </summary>
    private sealed record RegistrationState(
        OperationalRegistration Registration,
        string[] SubjectIds,
        IReadOnlyDictionary<string, AdminWorkflowResult> PublishedBySubject,
        bool Complete,
        double TotalScore,
        double FullScore,
        string SubjectKey);

    /// <summary>
    /// Returns no subjects when subjectIds is missing or not an array. Blank entries and duplicates
    /// are removed.
    /// </summary>
    private static string[] SubjectIds(OperationalRegistration registration)
    {
        if (registration.Data["subjectIds"] is not JsonArray array) return Array.Empty<string>();
        return array.Select(Text).Where(item => item.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Parses the node's text form with invariant culture and float styles, returning the fallback
    /// when parsing fails or the node is null.
    /// </summary>
    private static double Number(JsonNode? node, double fallback = 0)
    {
        return double.TryParse(Text(node), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
    }

    /// <summary>
    /// String values are returned as they are, other nodes as their JSON text, and null as an empty
    /// string.
    /// </summary>
    private static string Text(JsonNode? node)
    {
        return node is JsonValue value && value.TryGetValue<string>(out var text)
            ? text
            : node?.ToString() ?? "";
    }
}
