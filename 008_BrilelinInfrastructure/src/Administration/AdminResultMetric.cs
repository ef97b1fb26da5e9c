/*
 * Immutable record of one result's ranking figures: rank, cohort size, percent, grade,
 * qualification, pass score, cutoff and timestamp.
 */
namespace Brilelin.Infrastructure.Administration;

using System.Text.Json.Nodes;
using Brilelin.Application.Administration;

internal sealed record AdminResultMetric(
    string ResultId,
    int? Rank,
    int CohortSize,
    double? RankPercent,
    string Grade,
    bool? Qualified,
    double? PassScore,
    int? CutoffRank,
    string CalculatedAt
);
