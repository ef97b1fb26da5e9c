/*
 * Immutable records for account workflows: a definition with its steps, an instance of a workflow
 * run against one business record, and the actions logged on an instance.
 */
using System.Collections.Generic;
namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Record equality compares Steps by list reference, not by contents.
/// </summary>
internal sealed record AccountWorkflow(string Id, string BusinessType, string Name, bool Active, string UpdatedBy, string UpdatedAt, IReadOnlyList<AccountWorkflowStep> Steps);
internal sealed record AccountWorkflowStep(string Id, string Name, string AdminLevel, int Position);
/// <summary>
/// Nothing here ties CurrentStep to a step's Position.
/// </summary>
internal sealed record AccountWorkflowInstance(string Id, string WorkflowId, string BusinessType, string BusinessId, string Status, int CurrentStep, string AssigneeId, string CreatedAt, string CompletedAt);
internal sealed record AccountWorkflowAction(string Id, string InstanceId, string ActorId, string Action, string Note, string FromAssigneeId, string ToAssigneeId, string CreatedAt);
