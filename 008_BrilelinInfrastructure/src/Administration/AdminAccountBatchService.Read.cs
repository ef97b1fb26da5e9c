/*
 * Builds the JSON view of one account batch with its items, per-class quotas and workflow state,
 * resolving ids to names from a snapshot. Callers that have just created or changed records pass
 * overrides, so the response shows the new state even though the snapshot was loaded before the
 * write.
 */
using System.Text.Json.Nodes;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminAccountBatchService
{
    internal static JsonObject BatchView(
        AdminAccountBatchSnapshot snapshot,
        AccountBatch batch,
        IReadOnlyList<AccountBatchItem>? itemOverride = null,
        AccountWorkflowInstance? instanceOverride = null,
        IReadOnlyList<AccountWorkflowAction>? extraActions = null)
    {
        // When itemOverride is given, the stored items are ignored entirely, not merged; either
        // way the items are re-sorted by Position.
        var items = (itemOverride ?? snapshot.Items.Where(item => item.BatchId == batch.Id).ToArray())
            .OrderBy(item => item.Position)
            .ToArray();
        // One quota entry per class, in the order each class first appears among the sorted items;
        // unknown classes show a placeholder name and an empty grade.
        var quotas = items.GroupBy(item => item.ClassId).Select(group =>
        {
            var schoolClass = snapshot.Classes.FirstOrDefault(item => item.Id == group.Key);
            return new JsonObject { ["classId"] = group.Key, ["className"] = schoolClass?.Name ?? "未知班级", ["grade"] = schoolClass?.Grade ?? "", ["count"] = group.Count() };
        }).ToArray();
        var result = new JsonObject
        {
            ["id"] = batch.Id,
            ["schoolId"] = batch.SchoolId,
            ["requestedBy"] = batch.RequestedBy,
            ["status"] = batch.Status,
            ["reviewNote"] = batch.ReviewNote,
            ["createdAt"] = batch.CreatedAt,
            ["reviewedAt"] = batch.ReviewedAt,
            ["schoolName"] = snapshot.Schools.FirstOrDefault(item => item.Id == batch.SchoolId)?.Name ?? "",
            ["requesterName"] = snapshot.Users.FirstOrDefault(item => item.Id == batch.RequestedBy)?.DisplayName ?? "原提交人",
            ["totalCount"] = items.Length,
            ["quotas"] = new JsonArray(quotas),
            ["items"] = new JsonArray(items.Select(item => ItemJson(snapshot, item)).ToArray())
        };
        // Without an override, the instance is the first one of this business type whose
        // BusinessId matches the batch.
        var instance = instanceOverride ?? snapshot.Instances.FirstOrDefault(item => item.BusinessType == "candidate_account_batch" && item.BusinessId == batch.Id);
        // A batch with no workflow instance gets an explicit JSON null rather than a missing key.
        result["workflow"] = instance is null ? null : WorkflowJson(snapshot, instance, extraActions);
        return result;
    }

    private static JsonObject WorkflowJson(AdminAccountBatchSnapshot snapshot, AccountWorkflowInstance instance, IReadOnlyList<AccountWorkflowAction>? extraActions)
    {
        var workflow = snapshot.Workflows.FirstOrDefault(item => item.Id == instance.WorkflowId);
        var assignee = snapshot.Users.FirstOrDefault(item => item.Id == instance.AssigneeId);
        // Stored actions come first and extraActions follow, so an action written after the
        // snapshot was loaded still appears last in the history.
        var actions = snapshot.Actions
            .Where(item => item.InstanceId == instance.Id)
            .Concat(extraActions ?? [])
            .Select(item => ActionJson(snapshot, item))
            .ToArray();
        // currentStepDetail is matched by Position, not list index, and becomes null when no step
        // has that position or the workflow is missing.
        var result = new JsonObject
        {
            ["id"] = instance.Id,
            ["workflowId"] = instance.WorkflowId,
            ["businessType"] = instance.BusinessType,
            ["businessId"] = instance.BusinessId,
            ["status"] = instance.Status,
            ["currentStep"] = instance.CurrentStep,
            ["assigneeId"] = instance.AssigneeId,
            ["createdAt"] = instance.CreatedAt,
            ["completedAt"] = instance.CompletedAt,
            ["workflowName"] = workflow?.Name ?? "未命名流程",
            ["steps"] = new JsonArray((workflow?.Steps ?? []).Select(StepJson).ToArray()),
            ["currentStepDetail"] = workflow?.Steps.FirstOrDefault(item => item.Position == instance.CurrentStep) is { } step ? StepJson(step) : null,
            ["assignee"] = assignee is null ? null : SafeUser(assignee),
            ["actions"] = new JsonArray(actions)
        };
        return result;
    }
}
