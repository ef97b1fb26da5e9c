/*
 * Immutable records that carry computed exam results, one per registration and grouped per exam.
 */
namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Rank, RankPercent, Qualified and CutoffRank are nullable, so consumers must handle missing
/// values.
/// </summary>
internal sealed record AdminRegistrationResultSummary(
    string RegistrationId,
    string ExamId,
    int PublishedSubjectCount,
    int SubjectCount,
    bool Complete,
    double TotalScore,
    double FullScore,
    double ScoreRatio,
    int? Rank,
    int CohortSize,
    double? RankPercent,
    bool? Qualified,
    int? CutoffRank,
    string CalculatedAt);

/// <summary>
/// Bundles one exam's metrics with its registration summaries as read-only lists.
/// </summary>
internal sealed record AdminResultCalculation(
    string ExamId,
    IReadOnlyList<AdminResultMetric> Metrics,
    IReadOnlyList<AdminRegistrationResultSummary> Summaries);
