/*
 * Holds one scored, graded result and its publication state; the ranking fields are optional and
 * can be set only through initializers.
 */
namespace Brilelin.Infrastructure.Administration;

internal sealed record AdminWorkflowResult(
    string Id,
    string RegistrationId,
    string SubjectId,
    double Score,
    string Grade,
    bool Published,
    string UpdatedAt,
    string PublishedAt)
{
    public int? Rank { get; init; }

    /// <summary>
    /// Unlike the other ranking fields this is not nullable, so it stays 0 when left unset.
    /// </summary>
    public int CohortSize { get; init; }

    public double? RankPercent { get; init; }

    public bool? Qualified { get; init; }

    public double? PassScore { get; init; }

    public int? CutoffRank { get; init; }
}
