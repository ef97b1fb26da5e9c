/*
 * Handles the candidate-account batch workflow for admins: listing batches, submitting a batch
 * request and reviewing it step by step. Each public method first resolves the session to an
 * admin, then loads one snapshot of all related data and checks the request against it. Changes
 * are written through the repository, and the response is built from the pre-write snapshot plus
 * the new records passed as overrides. Submission creates a pending batch with empty items and
 * assigns the first workflow step. Review either rejects, advances to the next step with a new
 * assignee, or on the last step hands off to CompleteAsync to generate accounts.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminAccountBatchService : IAdminAccountBatchService
{
    private readonly IAuthenticationStateStore _authenticationState;
    private readonly AuthenticationRepository _authenticationRepository;
    private readonly PasswordCompatibilityService _passwords;
    private readonly AdminAccountBatchSnapshotLoader _snapshotLoader;
    private readonly AdminAccountBatchRepository _repository;

    public AdminAccountBatchService(
        IAuthenticationStateStore authenticationState,
        AuthenticationRepository authenticationRepository,
        PasswordCompatibilityService passwords,
        AdminAccountBatchSnapshotLoader snapshotLoader,
        AdminAccountBatchRepository repository)
    {
        _authenticationState = authenticationState;
        _authenticationRepository = authenticationRepository;
        _passwords = passwords;
        _snapshotLoader = snapshotLoader;
        _repository = repository;
    }

    public async Task<AdminEndpointResult> GetAsync(string? sessionToken, CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null)
        {
            return resolved.Error;
        }
        var user = resolved.User!;

        if (!CanWriteCandidates(user))
        {
            return Error((int)HttpStatusCode.Forbidden, "当前管理员层级无权执行此操作");
        }

        if (Level(user) is not "school" and not "super")
        {
            return Error((int)HttpStatusCode.Forbidden, "只有校级管理员可以申领批量报名号");
        }

        var snapshot = await _snapshotLoader.LoadAsync(cancellationToken);
        // Super admins see every batch; school admins see only their own school's.
        var batches = snapshot.Batches
            .Where(item => Level(user) == "super" || item.SchoolId == user.SchoolId)
            .Select(item => BatchView(snapshot, item))
            .ToArray();
        var classes = snapshot.Classes
            .Where(item => item.Active && (Level(user) == "super" || item.SchoolId == user.SchoolId))
            .Select(ClassJson)
            .ToArray();
        // Schools are not limited by level: every active source school is listed.
        var schools = snapshot.Schools.Where(item => item.Active && item.IsSourceSchool).Select(SchoolJson).ToArray();
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["batches"] = new JsonArray(batches),
            ["classes"] = new JsonArray(classes),
            ["schools"] = new JsonArray(schools)
        });
    }

    public async Task<AdminEndpointResult> SubmitAsync(string? sessionToken, JsonObject body, CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null)
        {
            return resolved.Error;
        }
        var user = resolved.User!;

        // Only school-level admins can submit, since the batch is tied to the submitter's
        // SchoolId.
        if (Level(user) != "school")
        {
            return Error((int)HttpStatusCode.Forbidden, "批量报名号由校级管理员发起申领");
        }
        if (!CanWriteCandidates(user))
        {
            return Error((int)HttpStatusCode.Forbidden, "当前管理员层级无权执行此操作");
        }
        // Zero, negative and unparsable counts are dropped here rather than reported; the request
        // fails only if nothing is left.
        var quotas = ParseQuotas(body["quotas"] as JsonArray).Where(item => item.Count > 0).ToArray();
        if (quotas.Length == 0)
        {
            return Error((int)HttpStatusCode.BadRequest, "请至少为一个班级填写申领数量");
        }
        // Each class may appear only once, so positions and quota totals cannot be split across
        // duplicate entries.
        if (quotas.Select(item => item.ClassId).Distinct(StringComparer.Ordinal).Count() != quotas.Length)
        {
            return Error((int)HttpStatusCode.BadRequest, "同一班级只能填写一次申领数量");
        }
        // Counts must be whole numbers from 1 to 200, so 2.5 and 201 are both rejected.
        if (quotas.Any(item => item.Count != Math.Truncate(item.Count) || item.Count < 1 || item.Count > 200))
        {
            return Error((int)HttpStatusCode.BadRequest, "每个班级一次可申领 1—200 个报名号");
        }

        var snapshot = await _snapshotLoader.LoadAsync(cancellationToken);
        // Every class must exist, be active and belong to the submitter's school.
        if (quotas.Any(item => !snapshot.Classes.Any(entry => entry.Id == item.ClassId && entry.SchoolId == user.SchoolId && entry.Active)))
        {
            return Error((int)HttpStatusCode.BadRequest, "只能为本校有效班级申领报名号");
        }
        // The cast is exact because the counts are already known to be whole numbers. The total
        // cap applies across classes, so three classes of 200 (600) are rejected.
        var total = quotas.Sum(item => (int)item.Count);
        if (total > 500)
        {
            return Error((int)HttpStatusCode.BadRequest, "单个批次最多申领 500 个报名号");
        }

        var workflow = snapshot.Workflows.FirstOrDefault(item => item.BusinessType == "candidate_account_batch" && item.Active);
        if (workflow is null || workflow.Steps.Count == 0)
        {
            return Error((int)HttpStatusCode.Conflict, "该业务尚未配置审批流程");
        }
        // The first step in the list picks the assignee, while the instance below records
        // CurrentStep 1, and later reviews look steps up by Position.
        var step = workflow.Steps[0];
        var assignee = SelectAssignee(snapshot, step.AdminLevel, user.SchoolId);
        if (assignee is null)
        {
            return Error((int)HttpStatusCode.Conflict, $"没有可承接“{step.Name}”的{LevelNames[step.AdminLevel]}");
        }

        var batch = new AccountBatch(Uid("account_batch"), user.SchoolId, user.Id, "pending", "", NowIso(), null);
        var items = new List<AccountBatchItem>();
        // Positions run continuously across classes in quota order: quotas A:2, B:3 give A
        // positions 1–2 and B positions 3–5.
        var position = 1;
        foreach (var quota in quotas)
        {
            for (var index = 0; index < quota.Count; index++)
            {
                // Items start with empty number and password and a null user; CompleteAsync
                // requires exactly this state before it generates accounts.
                items.Add(new AccountBatchItem(Uid("account_batch_item"), batch.Id, quota.ClassId, position++, "", "", null, null));
            }
        }
        var instance = new AccountWorkflowInstance(Uid("flow"), workflow.Id, "candidate_account_batch", batch.Id, "pending", 1, assignee.Id, NowIso(), null);
        // The submit action records a move from no assignee to the chosen reviewer, which
        // SelectAssignee later counts as an assignment.
        var action = new AccountWorkflowAction(Uid("flow_action"), instance.Id, user.Id, "submit", "提交审批", null, assignee.Id, NowIso());
        // First cannot miss, since every quota's class was checked above to exist in this
        // snapshot.
        var quotaDescription = string.Join("；", quotas.Select(item => $"{snapshot.Classes.First(entry => entry.Id == item.ClassId).Name} {(int)item.Count} 人"));
        await _repository.CreateAsync(batch, items, instance, action, Audit(user, "提交批量报名号申领", $"{total} 个账户 · {quotaDescription}"), cancellationToken);

        // Returns 202 and passes the new records as overrides, because the snapshot was loaded
        // before they were written.
        return Result((int)HttpStatusCode.Accepted, new JsonObject
        {
            ["ok"] = true,
            ["batch"] = BatchView(snapshot, batch, items, instance, [action])
        });
    }

    public async Task<AdminEndpointResult> ReviewAsync(string? sessionToken, string batchId, JsonObject body, CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null)
        {
            return resolved.Error;
        }
        var user = resolved.User!;

        if (!CanWriteCandidates(user))
        {
            return Error((int)HttpStatusCode.Forbidden, "当前管理员层级无权执行此操作");
        }
        // Only the exact strings "approved" and "rejected" are accepted.
        var status = Text(body["status"]);
        if (status is not ("approved" or "rejected"))
        {
            return Error((int)HttpStatusCode.BadRequest, "审批状态无效");
        }

        var snapshot = await _snapshotLoader.LoadAsync(cancellationToken);
        // Only pending batches can be reviewed, so a batch that is already approved or rejected
        // reports 404.
        var batch = snapshot.Batches.FirstOrDefault(item => item.Id == batchId && item.Status == "pending");
        if (batch is null)
        {
            return Error((int)HttpStatusCode.NotFound, "待审批的批量报名号申请不存在");
        }
        var instance = snapshot.Instances.FirstOrDefault(item =>
            item.BusinessType == "candidate_account_batch" &&
            item.BusinessId == batch.Id &&
            item.Status == "pending");
        var workflow = snapshot.Workflows.FirstOrDefault(item => item.Id == instance?.WorkflowId);
        // The current step is matched by Position against the instance's CurrentStep.
        var currentStep = workflow?.Steps.FirstOrDefault(item => item.Position == instance?.CurrentStep);
        if (instance is null || workflow is null || currentStep is null)
        {
            return Error((int)HttpStatusCode.Conflict, "批量报名号审批流程状态异常");
        }
        // Super admins may act on any step; everyone else must be the current assignee and hold
        // the step's admin level.
        if (Level(user) != "super" && (instance.AssigneeId != user.Id || currentStep.AdminLevel != Level(user)))
        {
            return Error((int)HttpStatusCode.Forbidden, "该流程当前未分配给你，可由当前处理人转交");
        }

        // The note is trimmed and cut to 300 characters; it is stored on the batch, the action and
        // the audit entry.
        var note = Clean(Text(body["reviewNote"]), 300);
        // ToAssigneeId starts as null and is filled only when the flow moves on to another
        // reviewer.
        var action = new AccountWorkflowAction(
            Uid("flow_action"),
            instance.Id,
            user.Id,
            status == "approved" ? "approve" : "reject",
            note,
            instance.AssigneeId,
            null,
            NowIso());
        var schoolName = snapshot.Schools.FirstOrDefault(item => item.Id == batch.SchoolId)?.Name ?? "";
        var audit = Audit(user, status == "approved" ? "审批批量报名号申领" : "退回批量报名号申领", $"{schoolName} · {(note.Length == 0 ? "无备注" : note)}");

        // Rejection at any step ends the workflow: the instance and batch become rejected and the
        // assignee is cleared.
        if (status == "rejected")
        {
            var rejected = instance with { Status = "rejected", CompletedAt = NowIso(), AssigneeId = null };
            var batchUpdate = batch with { Status = "rejected", ReviewNote = note, ReviewedAt = NowIso() };
            await _repository.ProcessAsync(batchUpdate, rejected, action, audit, cancellationToken);
            return Success(new JsonObject
            {
                ["ok"] = true,
                ["batch"] = BatchView(snapshot, batchUpdate, instanceOverride: rejected, extraActions: [action])
            });
        }

        // With two steps, approving at step 1 moves to step 2 with a newly chosen assignee;
        // approving at step 2 falls through to completion.
        if (instance.CurrentStep < workflow.Steps.Count)
        {
            // The next step must exist with Position CurrentStep + 1, or First throws.
            var nextStep = workflow.Steps.First(item => item.Position == instance.CurrentStep + 1);
            var next = SelectAssignee(snapshot, nextStep.AdminLevel, batch.SchoolId);
            if (next is null)
            {
                return Error((int)HttpStatusCode.Conflict, $"没有可承接“{nextStep.Name}”的管理员");
            }
            var updated = instance with { CurrentStep = instance.CurrentStep + 1, AssigneeId = next.Id };
            var linkedAction = action with { ToAssigneeId = next.Id };
            // The batch stays pending between steps; only its review note is replaced by the
            // latest one.
            var batchUpdate = batch with { ReviewNote = note };
            await _repository.ProcessAsync(batchUpdate, updated, linkedAction, audit, cancellationToken);
            return Success(new JsonObject
            {
                ["ok"] = true,
                ["batch"] = BatchView(snapshot, batchUpdate, instanceOverride: updated, extraActions: [linkedAction])
            });
        }

        // The last step's approval generates the accounts and closes both the batch and the
        // workflow.
        var completion = await CompleteAsync(snapshot, user, batch, instance, action, note, audit, cancellationToken);
        return completion;
    }
}
