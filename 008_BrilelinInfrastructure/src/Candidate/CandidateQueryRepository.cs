/*
 * Declares immutable records, internal to this assembly, for a candidate's result summary,
 * workflow definitions with their steps, and workflow instances; a workflow holds its steps as a
 * read-only list.
 */
using System.Collections.Generic;
using Brilelin.Application;
using MySqlConnector;

namespace Brilelin.Infrastructure.Candidate;

/// <summary>
/// Rank, RankPercent, Qualified and CutoffRank are nullable, so a summary can be built without any
/// of them.
/// </summary>
internal sealed record CandidateResultSummary(string RegistrationId, int PublishedSubjectCount, int SubjectCount, bool Complete, double TotalScore, double FullScore, double ScoreRatio, int? Rank, int CohortSize, double? RankPercent, bool? Qualified, int? CutoffRank);

internal sealed record CandidateWorkflow(string Id, string BusinessType, string Name, bool Active, string UpdatedBy, string UpdatedAt, IReadOnlyList<CandidateWorkflowStep> Steps);

internal sealed record CandidateWorkflowStep(string Id, string Name, string AdminLevel, int Position);

/// <summary>
/// AssigneeId and CompletedAt may be null, and all timestamps here are plain strings rather than
/// date types.
/// </summary>
internal sealed record CandidateWorkflowInstance(string Id, string WorkflowId, string BusinessType, string BusinessId, string Status, int CurrentStep, string? AssigneeId, string CreatedAt, string? CompletedAt);
