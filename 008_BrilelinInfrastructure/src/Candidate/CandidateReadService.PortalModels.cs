/*
 * Immutable value records describing a candidate's assigned test center and room, and one scored
 * result with its ranking and pass data.
 */
namespace Brilelin.Infrastructure.Candidate;

internal sealed record CandidateTestCenter(
    string Id,
    string Code,
    string Name,
    string ProvinceName,
    string CityName,
    string DistrictName,
    string Address);

internal sealed record CandidateTestRoom(
    string Id,
    string Code,
    string Name,
    string Building,
    string Floor);

/// <summary>
/// Rank, RankPercent, Qualified, PassScore and CutoffRank are nullable and may be absent, while
/// CohortSize is always an int.
/// </summary>
internal sealed record CandidateResult(
    string Id,
    string RegistrationId,
    string SubjectId,
    double Score,
    string Grade,
    bool Published,
    string UpdatedAt,
    string PublishedAt,
    int? Rank,
    int CohortSize,
    double? RankPercent,
    bool? Qualified,
    double? PassScore,
    int? CutoffRank);
