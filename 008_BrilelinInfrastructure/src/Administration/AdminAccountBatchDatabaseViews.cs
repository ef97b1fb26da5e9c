/*
 * Declares immutable record types for account batch data: one snapshot bundles the lists and
 * preview values, while batch and item records refer to each other and to schools, classes and
 * users by string identifiers.
 */
using System.Collections.Generic;

namespace Brilelin.Infrastructure.Administration;

internal sealed record AdminAccountBatchSnapshot(
    IReadOnlyList<AdminSchool> Schools,
    IReadOnlyList<AdminClass> Classes,
    IReadOnlyList<AdminUser> Users,
    IReadOnlyList<AccountBatch> Batches,
    IReadOnlyList<AccountBatchItem> Items,
    IReadOnlyList<AccountWorkflow> Workflows,
    IReadOnlyList<AccountWorkflowInstance> Instances,
    IReadOnlyList<AccountWorkflowAction> Actions,
    IReadOnlyList<AccountNumberRule> NumberRules,
    string PreviewGender,
    string PreviewSchoolId);

/// <summary>
/// Status and both timestamps are plain strings, so no format is enforced here.
/// </summary>
internal sealed record AccountBatch(
    string Id,
    string SchoolId,
    string RequestedBy,
    string Status,
    string ReviewNote,
    string CreatedAt,
    string ReviewedAt);

/// <summary>
/// BatchId ties each item to an AccountBatch; Position is its only numeric field.
/// </summary>
internal sealed record AccountBatchItem(
    string Id,
    string BatchId,
    string ClassId,
    int Position,
    string CandidateNumber,
    string InitialPassword,
    string UserId,
    string CreatedAt);
