/*
 * Serves the admin approval-workflow endpoints: listing the instances an admin may see, handing a
 * pending instance to another admin, and letting a top-level admin move any instance to a chosen
 * step. Each public method first turns the session token into an active admin through ResolveAsync
 * and returns its error result unchanged if that fails. It then loads four snapshots once through
 * LoadAsync and does every lookup in memory on that bundle. Scope derives the school and class an
 * instance belongs to from its business record, and both visibility and assignee eligibility are
 * checked against it. Changes are written through the repository together with an action record
 * and an audit entry.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;

namespace Brilelin.Infrastructure.Administration;

internal sealed class AdminWorkflowService : IAdminWorkflowService
{
    private IAuthenticationStateStore authenticationState;
    private AuthenticationRepository authenticationRepository;
    /// <summary>
    /// The four snapshot loaders are read only inside LoadAsync, always together.
    /// </summary>
    private AdminAccountBatchSnapshotLoader workflowSnapshotLoader;
    private AdminOperationalSnapshotLoader operationalSnapshotLoader;
    private AdminCenterSnapshotLoader centerSnapshotLoader;
    private AdminWorkflowResultSnapshotLoader resultSnapshotLoader;
    private AdminWorkflowRepository repository;
    public AdminWorkflowService(IAuthenticationStateStore authenticationState,
        AuthenticationRepository authenticationRepository,
        AdminAccountBatchSnapshotLoader workflowSnapshotLoader,
        AdminOperationalSnapshotLoader operationalSnapshotLoader,
        AdminCenterSnapshotLoader centerSnapshotLoader,
        AdminWorkflowResultSnapshotLoader resultSnapshotLoader,
        AdminWorkflowRepository repository)
    {
        this.authenticationState = authenticationState;
        this.authenticationRepository = authenticationRepository;
        this.workflowSnapshotLoader = workflowSnapshotLoader;
        this.operationalSnapshotLoader = operationalSnapshotLoader;
        this.centerSnapshotLoader = centerSnapshotLoader;
        this.resultSnapshotLoader = resultSnapshotLoader;
        this.repository = repository;
    }
    /// <summary>
    /// Admins whose level resolves to "super" see every instance, whatever its status. Other admins
    /// see only instances whose derived scope matches their school or class. The availableAdmins
    /// list holds every active admin regardless of level or scope.
    /// </summary>
    public async Task<AdminEndpointResult> GetAsync(string sessionToken, CancellationToken cancellationToken)
    {
        ResolvedAdmin resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is { } ) { return resolved.Error; }
        AuthenticationUser user = resolved.User;
        WorkflowSnapshots snapshots = (await LoadAsync(cancellationToken));
        JsonObject[] instances = snapshots.Workflow.Instances.Where(instance =>
        {
            // An instance whose scope cannot be derived is hidden from non-super admins, because
            // InScope returns false for a null scope.
            return (Level(user) == "super") || InScope(user, Scope(snapshots, instance));
        }).Select(instance =>
        {
            return InstanceView(snapshots, instance);
        }).ToArray();
        JsonObject[] admins = snapshots.Workflow.Users.Where(item =>
        {
            return item.Role == "admin" && item.Active;
        }).Select(SafeUser).ToArray();
        JsonObject response = (new JsonObject(default(JsonNodeOptions?)) { ["ok"] = true });
        response["instances"] = new JsonArray(instances);
        response["availableAdmins"] = new JsonArray(admins);
        response["canSupervise"] = Level(user) == "super";
        return Success(response);
    }

    /// <summary>
    /// Only pending instances can be transferred, and only by their current assignee or a
    /// super-level admin. The new assignee must be an active admin at the current step's level. For
    /// school and class steps, the new assignee must also sit in the instance's school, or school
    /// and class.
    /// </summary>
    public async Task<AdminEndpointResult> TransferAsync(string sessionToken, string instanceId, JsonObject body, CancellationToken cancellationToken)
    {
        ResolvedAdmin resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is { } ) { return resolved.Error; }
        AuthenticationUser user = resolved.User;
        WorkflowSnapshots snapshots = (await LoadAsync(cancellationToken));
        AccountWorkflowInstance instance = snapshots.Workflow.Instances.FirstOrDefault(item =>
        {
            return item.Id == instanceId && item.Status == "pending";
        });
        // The instance lookup runs before the permission check, so a missing or non-pending id
        // gives 404 to every caller.
        if (instance is null) { return Error(404, "待处理流程不存在"); }
        AccountWorkflow workflow = snapshots.Workflow.Workflows.FirstOrDefault(item =>
        {
            return item.Id == instance.WorkflowId;
        });
        // If the workflow or its current step is missing, step stays null and the level test below
        // compares against null. Only admins with no AdminLevel can then match.
        AccountWorkflowStep step = workflow is not null ? workflow.Steps.FirstOrDefault(item =>
        {
            return item.Position == instance.CurrentStep;
        }) : null;
        if ((Level(user) != "super") && instance.AssigneeId != user.Id) { return Error(403, "只有当前处理人可以转交该流程"); }
        // A missing assigneeId key becomes an empty string through Text rather than null.
        string assigneeId = Text(body["assigneeId"]);
        AdminUser assignee = snapshots.Workflow.Users.FirstOrDefault(item =>
        {
            return item.Id == assigneeId && item.Role == "admin" && item.Active && (item.AdminLevel == step?.AdminLevel);
        });
        if (assignee is null) { return Error(400, "只能转交给当前步骤同级管理员"); }
        WorkflowScope scope = Scope(snapshots, instance);
        // Steps at the super level skip both scope checks, so any active super admin is accepted.
        // The same happens for a step whose level is neither "school" nor "class".
        if (step?.AdminLevel == "school")
        {
            if (assignee.SchoolId != scope?.SchoolId) { return Error(400, "校级流程只能转交给本校同级管理员"); }
        }
        if (step?.AdminLevel == "class")
        {
            if ((assignee.SchoolId != scope?.SchoolId) || (assignee.ClassId != scope?.ClassId)) { return Error(400, "班级流程只能转交给本班同级管理员"); }
        }
        // The with-expression yields a copy, so instance still carries the previous assignee,
        // which the action records as its from side.
        AccountWorkflowInstance updated = (instance with { AssigneeId = assignee.Id });
        // The note is trimmed and cut to 300 characters. A missing note becomes an empty string.
        AccountWorkflowAction action = (new AccountWorkflowAction(Uid("flow_action"), instance.Id, user.Id, "transfer", Clean(Text(body["note"]), 300), instance.AssigneeId, assignee.Id, NowIso()));
        await repository.TransferAsync(updated, action, Audit(user, "转交审批流程", (workflow?.Name ?? "未命名流程") + " → " + assignee.DisplayName), cancellationToken);
        // The snapshot was loaded before the write, so the new action is passed in to be appended
        // after the actions already listed for the instance.
        return Success(new JsonObject(default(JsonNodeOptions?)) { ["ok"] = true, ["workflow"] = WorkflowJson(snapshots.Workflow, updated, action) });
    }

    /// <summary>
    /// Restricted to super-level admins, this works on an instance in any status. It always leaves
    /// the instance pending, at the requested or current step, with a requested or automatically
    /// chosen assignee.
    /// </summary>
    public async Task<AdminEndpointResult> SuperviseAsync(string sessionToken, string instanceId, JsonObject body, CancellationToken cancellationToken)
    {
        ResolvedAdmin resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is { } ) { return resolved.Error; }
        AuthenticationUser user = resolved.User;
        if (Level(user) != "super") { return Error(403, "当前管理员层级无权执行此操作"); }
        WorkflowSnapshots snapshots = (await LoadAsync(cancellationToken));
        AccountWorkflowInstance instance = snapshots.Workflow.Instances.FirstOrDefault(item =>
        {
            return item.Id == instanceId;
        });
        if (instance is null) { return Error(404, "流程不存在"); }
        if ((instance.BusinessType == "candidate_account_batch") && snapshots.Workflow.Items.Any(item =>
        {
            return item.BatchId == instance.BusinessId && item.UserId != null;
        }))
        {
            return Error(409, "已生成账号的批次不可重新打开，避免重复建号");
        }
        AccountWorkflow workflow = snapshots.Workflow.Workflows.FirstOrDefault(item =>
        {
            return item.Id == instance.WorkflowId;
        });
        // A workflow with at least one step is required because the requested step is clamped to
        // the step count below.
        if ((workflow is null) || (workflow.Steps.Count == 0)) { return Error(409, "流程定义不存在或没有审批步骤"); }
        // JsBoolean follows JavaScript truthiness. A missing key, JSON false or an empty string
        // keeps the current step. A numeric 0 counts as present and is clamped to 1 below. Text
        // that does not parse becomes NaN and is rejected on the next line.
        double requestedValue = (JsBoolean(body["currentStep"]) ? (Number(body["currentStep"])) : (instance.CurrentStep));
        if (!double.IsFinite(requestedValue)) { return Error(400, "目标步骤无效"); }
        // The value is clamped to the range from 1 to the step count, then truncated by the cast.
        // With 3 steps, 7 becomes 3, -2 becomes 1, and 2.9 becomes 2.
        int requestedStep = (int)Math.Min((double)workflow.Steps.Count, Math.Max(1d, requestedValue));
        AccountWorkflowStep targetStep = workflow.Steps.FirstOrDefault(item =>
        {
            return item.Position == requestedStep;
        });
        // Clamping alone does not guarantee a match, since it relies on step positions running
        // from 1 upward without gaps.
        if (targetStep is null) { return Error(400, "目标步骤无效"); }
        WorkflowScope scope = Scope(snapshots, instance);
        // 流程边界先保留当前管理员层级，再校验指定处理人是否落在该范围内。
        AdminUser[] eligible = EligibleAdmins(snapshots.Workflow, targetStep.AdminLevel, scope).ToArray();
        // The same truthiness rule applies. An absent, false or empty assigneeId turns into an
        // empty string, which means the assignee is picked automatically.
        string requestedAssigneeId = (JsBoolean(body["assigneeId"]) ? (Text(body["assigneeId"])) : (""));
        // 自动分配继续复用统一的负载排序，避免第一步和监督调整逻辑分叉。
        AdminUser requestedAssignee = (requestedAssigneeId.Length == 0 ? (null) : (eligible.FirstOrDefault(item =>
        {
            return item.Id == requestedAssigneeId;
        })));
        // A named admin outside the eligible set is rejected with 400 rather than silently
        // replaced by an automatic pick.
        if (((requestedAssigneeId.Length > 0) && (requestedAssignee is null))) { return Error(400, "指定管理员不在该学校或班级的目标步骤范围内"); }
        // SelectAssignee returns null when nobody is eligible, which leads to the 409 below.
        AdminUser assignee = (requestedAssignee ?? (SelectAssignee(snapshots.Workflow, eligible)));
        if (assignee is null) { return Error(409, "目标步骤没有可用管理员"); }
        string note = Clean(Text(body["note"]), 300);
        if (note.Length == 0) { note = $"超级管理员将流程调整到第 {requestedStep} 步"; }
        // Reopening clears CompletedAt and forces the status back to pending, even for an instance
        // that had finished.
        AccountWorkflowInstance updated = (instance with { Status = "pending", CompletedAt = null, CurrentStep = requestedStep, AssigneeId = assignee.Id });
        // Moving to an earlier step is recorded as "return". Staying on the same step or moving
        // later is recorded as "supervise".
        AccountWorkflowAction action = (new AccountWorkflowAction(Uid("flow_action"), instance.Id, user.Id, ((requestedStep < instance.CurrentStep) ? ("return") : ("supervise")), note, instance.AssigneeId, assignee.Id, NowIso()));
        // Only the four listed business types send a reset record, carrying the business id and
        // the note, to the repository. Every other type passes null.
        WorkflowBusinessReset reset = ((((instance.BusinessType == "profile_change") || (instance.BusinessType == "registration_review")) || (instance.BusinessType == "center_change")) || (instance.BusinessType == "candidate_account_batch")) ? (new WorkflowBusinessReset(instance.BusinessType, instance.BusinessId, note)) : null;
        await repository.SuperviseAsync(updated, action, reset, Audit(user, "监督调整审批流程", workflow.Name + " · 第 " + requestedStep + " 步 · " + assignee.DisplayName), cancellationToken);
        return Success(new JsonObject(default(JsonNodeOptions?)) { ["ok"] = true, ["workflow"] = WorkflowJson(snapshots.Workflow, updated, action) });
    }
    /// <summary>
    /// The four loads run one after another. Each request works on this single bundle, so every
    /// lookup in that request reads the same loaded data.
    /// </summary>
    private async Task<WorkflowSnapshots> LoadAsync(CancellationToken cancellationToken)
    {
        AdminAccountBatchSnapshot workflow = await workflowSnapshotLoader.LoadAsync(cancellationToken);
        AdminOperationalSnapshot operational = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        AdminCenterSnapshot centers = await centerSnapshotLoader.LoadAsync(cancellationToken);
        IReadOnlyList<AdminWorkflowResult> results = await resultSnapshotLoader.LoadAsync(cancellationToken);
        return new WorkflowSnapshots(workflow, operational, centers, results);
    }

    /// <summary>
    /// Starts from the generic workflow JSON and adds display fields. Only the fields belonging to
    /// the instance's business type are filled. The rest stay as empty strings, null, or 0 for
    /// batchTotalCount.
    /// </summary>
    private static JsonObject InstanceView(WorkflowSnapshots snapshots, AccountWorkflowInstance instance)
    {
        WorkflowScope scope = Scope(snapshots, instance);
        JsonObject json = WorkflowJson(snapshots.Workflow, instance);
        json["candidateName"] = scope?.Name ?? "";
        json["schoolName"] = scope?.SchoolName ?? "";
        json["className"] = scope?.ClassName ?? "";
        OperationalRegistration registration = (instance.BusinessType == "registration_review") ? (snapshots.Operational.Registrations.FirstOrDefault(item =>
        {
            return item.Id == instance.BusinessId;
        })) : null;
        json["examName"] = registration is not null ? (snapshots.Operational.Exams.FirstOrDefault(item =>
        {
            return item.Id == registration.ExamId;
        })?.Data["name"]?.GetValue<string>() ?? "") : "";
        AdminCenterChange change = (instance.BusinessType == "center_change") ? (snapshots.Centers.Changes.FirstOrDefault(item =>
        {
            return item.Id == instance.BusinessId;
        })) : null;
        json["centerName"] = change?.Name ?? "";
        json["requestType"] = change?.RequestType ?? "";
        json["centerChange"] = change is not null ? (AdminCenterService.ChangeJson(snapshots.Workflow, snapshots.Centers, change, null, null, null)) : null;
        AccountBatch batch = (instance.BusinessType == "candidate_account_batch") ? (snapshots.Workflow.Batches.FirstOrDefault(item =>
        {
            return item.Id == instance.BusinessId;
        })) : null;
        json["accountBatch"] = batch is not null ? (AdminAccountBatchService.BatchView(snapshots.Workflow, batch, null, null, null)) : null;
        // Counts every item belonging to the batch, whether or not an account has been created for
        // it.
        json["batchTotalCount"] = batch is not null ? (snapshots.Workflow.Items.Count(item =>
        {
            return item.BatchId == batch.Id;
        })) : 0;
        AdminWorkflowResult result = (instance.BusinessType == "score_appeal") ? (snapshots.Results.FirstOrDefault(item =>
        {
            return item.Id == instance.BusinessId;
        })) : null;
        json["appealResult"] = result is not null ? (AppealResultJson(snapshots, result)) : null;
        return json;
    }

    /// <summary>
    /// Profile-based types walk a chain to a candidate profile. A profile change uses the profile
    /// id directly. A registration review goes from the registration to the profile by user id. A
    /// score appeal goes from the result to the registration and then to the profile. Center
    /// changes and account batches give only a school, with no class. Any other type, or a failed
    /// lookup, yields null.
    /// </summary>
    private static WorkflowScope Scope(WorkflowSnapshots snapshots, AccountWorkflowInstance instance)
    {
        OperationalProfile profile = null;
        if (instance.BusinessType == "profile_change")
        {
            profile = snapshots.Operational.Profiles.FirstOrDefault(item =>
            {
                return item.Id == instance.BusinessId;
            });
        }
        else if (instance.BusinessType == "registration_review")
        {
            OperationalRegistration registration = snapshots.Operational.Registrations.FirstOrDefault(item =>
            {
                return item.Id == instance.BusinessId;
            });
            profile = snapshots.Operational.Profiles.FirstOrDefault(item =>
            {
                return item.UserId == registration?.UserId;
            });
        }
        else if (instance.BusinessType == "score_appeal")
        {
            AdminWorkflowResult result = snapshots.Results.FirstOrDefault(item =>
            {
                return item.Id == instance.BusinessId;
            });
            OperationalRegistration registration = snapshots.Operational.Registrations.FirstOrDefault(item =>
            {
                return item.Id == result?.RegistrationId;
            });
            profile = snapshots.Operational.Profiles.FirstOrDefault(item =>
            {
                return item.UserId == registration?.UserId;
            });
        }
        // ClassName is filled from the profile's "grade" field. ClassId comes from the profile
        // record itself.
        if (profile is not null) { return new WorkflowScope(profile.SchoolId, profile.ClassId, profile.Data["name"]?.GetValue<string>() ?? "", profile.Data["school"]?.GetValue<string>() ?? "", profile.Data["grade"]?.GetValue<string>() ?? ""); }
        string schoolId = instance.BusinessType == "center_change" ?
            snapshots.Centers.Changes.FirstOrDefault(item => item.Id == instance.BusinessId)?.SchoolId :
            instance.BusinessType == "candidate_account_batch" ?
                snapshots.Workflow.Batches.FirstOrDefault(item => item.Id == instance.BusinessId)?.SchoolId :
                null;
        if (schoolId is null) { return null; }
        // The school name is looked up in the workflow snapshot's school list and falls back to an
        // empty string.
        return new WorkflowScope(schoolId, null, "", snapshots.Workflow.Schools.FirstOrDefault(item => item.Id == schoolId)?.Name ?? "", "");
    }
    /// <summary>
    /// Follows the result to its registration, then its exam, then the exam subject whose "id"
    /// matches the result's SubjectId. Any broken link leaves the dependent fields empty or null.
    /// </summary>
    private static JsonObject AppealResultJson(WorkflowSnapshots snapshots, AdminWorkflowResult result)
    {
        OperationalRegistration registration = snapshots.Operational.Registrations.FirstOrDefault(item =>
        {
            return item.Id == result.RegistrationId;
        });
        OperationalExam exam = snapshots.Operational.Exams.FirstOrDefault(item =>
        {
            return item.Id == registration?.ExamId;
        });
        JsonObject subject = exam is not null ? exam.Subjects.FirstOrDefault(item =>
        {
            return item["id"]?.GetValue<string>() == result.SubjectId;
        }) : null;
        JsonObject json = (new JsonObject(default(JsonNodeOptions?)) { ["score"] = result.Score, ["grade"] = result.Grade });
        json["rank"] = JsonValue.Create(result.Rank);
        json["cohortSize"] = result.CohortSize;
        json["rankPercent"] = JsonValue.Create(result.RankPercent);
        json["examName"] = exam?.Data["name"]?.GetValue<string>() ?? "";
        json["examCode"] = exam?.Data["code"]?.GetValue<string>() ?? "";
        json["subjectName"] = subject?["name"]?.GetValue<string>() ?? "";
        json["fullScore"] = JsonValue.Create(NullableNumber(subject?["fullScore"]));
        // A subject without passRule is reported as "fixed_score", matching the default PassText
        // uses.
        json["passRule"] = subject?["passRule"]?.GetValue<string>() ?? "fixed_score";
        // When the subject has no passValue key, or that value is null, the passScore key is read
        // instead.
        json["passValue"] = JsonValue.Create(NullableNumber(subject?["passValue"] ?? subject?["passScore"]));
        json["passScore"] = JsonValue.Create(result.PassScore);
        json["cutoffRank"] = JsonValue.Create(result.CutoffRank);
        json["passText"] = PassText(subject);
        json["qualified"] = JsonValue.Create(result.Qualified);
        return json;
    }
    /// <summary>
    /// Builds the pass-line text in one of three forms. Rule "none" gives a fixed phrase. Rule
    /// "rank_percent" shows passValue, or 60 when it is absent. Any other rule shows a fixed score
    /// rounded to two places, away from zero. For example, a passValue of 72.456 is shown as 72.46,
    /// and a subject with neither passValue nor passScore shows 0.
    /// </summary>
    private static string PassText(JsonObject subject)
    {
        string rule = subject?["passRule"]?.GetValue<string>() ?? "fixed_score";
        if (rule == "none") { return "不设单科线"; }
        if (rule == "rank_percent") { return "本科排名前 " + Format(NullableNumber(subject?["passValue"]) ?? 60) + "% 达线"; }
        return "固定 " + Format(Math.Round(NullableNumber(subject?["passValue"] ?? subject?["passScore"]) ?? 0, 2, MidpointRounding.AwayFromZero)) + " 分";
    }
    /// <summary>
    /// Keeps active admins at exactly the given level. Super admins are eligible everywhere. School
    /// admins must match the scope's school, and class admins must match both school and class. A
    /// null scope or an unknown level leaves nobody eligible except at the super level. The result
    /// is lazy, and callers materialize it.
    /// </summary>
    private static IEnumerable<AdminUser> EligibleAdmins(AdminAccountBatchSnapshot snapshot, string level, WorkflowScope scope)
    {
        return snapshot.Users.Where(item =>
        {
            if (!((item.Role == "admin") && item.Active && (item.AdminLevel == level))) { return false; }
            return level switch
            {
                "super" => true,
                "school" => (scope?.SchoolId is not null) && (item.SchoolId == scope.SchoolId),
                "class" => (scope?.SchoolId is not null) && (scope.ClassId is not null) && (item.SchoolId == scope.SchoolId) && (item.ClassId == scope.ClassId),
                _ => false
            };
        });
    }

    /// <summary>
    /// Picks the admin with the fewest pending instances, then the fewest hand-offs ever received
    /// in the action log, then the earliest CreatedAt, then the lowest Id. For example, if A has 2
    /// pending and B has 1, B wins. If both have 1 pending and A has received 5 hand-offs to B's 3,
    /// B wins. The snapshot predates the update, so an instance being reassigned still counts
    /// toward its old assignee's load.
    /// </summary>
    private static AdminUser SelectAssignee(AdminAccountBatchSnapshot snapshot, IReadOnlyList<AdminUser> eligible)
    {
        Dictionary<string, int> pending = snapshot.Instances.Where(item =>
        {
            return item.Status == "pending" && item.AssigneeId is not null;
        }).GroupBy(item => item.AssigneeId).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        Dictionary<string, int> assigned = snapshot.Actions.Where(item => item.ToAssigneeId is not null).GroupBy(item => item.ToAssigneeId).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        return eligible.OrderBy(item => pending.GetValueOrDefault(item.Id)).ThenBy(item => assigned.GetValueOrDefault(item.Id)).ThenBy(item => item.CreatedAt, StringComparer.Ordinal).ThenBy(item => item.Id, StringComparer.Ordinal).FirstOrDefault();
    }

    /// <summary>
    /// Any level other than "super" or "school" is compared by ClassId alone, and the user must
    /// have a class set.
    /// </summary>
    private static bool InScope(AuthenticationUser user, WorkflowScope scope)
    {
        if (scope is null) { return false; }
        return Level(user) switch
        {
            "super" => true,
            "school" => (user.SchoolId is not null) && (scope.SchoolId == user.SchoolId),
            _ => (user.ClassId is not null) && (scope.ClassId == user.ClassId)
        };
    }

    /// <summary>
    /// A missing workflow still yields usable JSON: a default name, an empty step list and a null
    /// currentStepDetail. Actions appear in snapshot order, followed by the optional extra action.
    /// </summary>
    private static JsonObject WorkflowJson(AdminAccountBatchSnapshot snapshot, AccountWorkflowInstance instance, AccountWorkflowAction extraAction = null)
    {
        AccountWorkflow workflow = snapshot.Workflows.FirstOrDefault(item =>
        {
            return item.Id == instance.WorkflowId;
        });
        AdminUser assignee = snapshot.Users.FirstOrDefault(item =>
        {
            return item.Id == instance.AssigneeId;
        });
        IEnumerable<AccountWorkflowAction> actions = snapshot.Actions.Where(item =>
        {
            return item.InstanceId == instance.Id;
        });
        IEnumerable<AccountWorkflowAction> extraActions = (extraAction is not null) ? (new[] { extraAction }) : (Array.Empty<AccountWorkflowAction>());
        JsonObject json = (new JsonObject(default(JsonNodeOptions?)) { ["id"] = instance.Id, ["workflowId"] = instance.WorkflowId, ["businessType"] = instance.BusinessType, ["businessId"] = instance.BusinessId, ["status"] = instance.Status, ["currentStep"] = instance.CurrentStep });
        json["assigneeId"] = JsonValue.Create(instance.AssigneeId);
        json["createdAt"] = instance.CreatedAt;
        json["completedAt"] = JsonValue.Create(instance.CompletedAt);
        json["workflowName"] = workflow?.Name ?? "未命名流程";
        json["steps"] = new JsonArray((workflow?.Steps ?? Array.Empty<AccountWorkflowStep>()).Select(StepJson).ToArray());
        AccountWorkflowStep currentStep = workflow is not null ? workflow.Steps.FirstOrDefault(item =>
        {
            return item.Position == instance.CurrentStep;
        }) : null;
        json["currentStepDetail"] = currentStep is not null ? StepJson(currentStep) : null;
        json["assignee"] = assignee is not null ? SafeUser(assignee) : null;
        json["actions"] = new JsonArray(actions.Concat(extraActions).Select(item =>
        {
            return ActionJson(snapshot, item);
        }).ToArray());
        return json;
    }
    /// <summary>
    /// An empty token, an unknown session, or a missing, inactive or archived user all return the
    /// same 401. A valid non-admin account gets 403. The empty-token check avoids a session-store
    /// call.
    /// </summary>
    private async Task<ResolvedAdmin> ResolveAsync(string token, CancellationToken cancellationToken)
    {
        if (token.Length == 0) { return ResolvedAdmin.Failed(Error(401, "请先登录")); }
        string userId = await authenticationState.GetSessionUserIdAsync(token);
        if (userId is null) { return ResolvedAdmin.Failed(Error(401, "请先登录")); }
        AuthenticationUser user = await authenticationRepository.FindUserByIdAsync(userId, cancellationToken);
        if (user is null || !user.Active || user.ArchivedAt is not null) { return ResolvedAdmin.Failed(Error(401, "请先登录")); }
        return (user.Role == "admin") ? (new ResolvedAdmin(user)) : (ResolvedAdmin.Failed(Error(403, "当前账号无权执行此操作")));
    }
    /// <summary>
    /// Parses with the invariant culture, so "2.5" works in any locale. Anything that cannot be
    /// parsed becomes NaN rather than throwing.
    /// </summary>
    private static double Number(JsonNode node)
    {
        return double.TryParse(Text(node), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : double.NaN;
    }

    /// <summary>
    /// Returns null for a missing node or unparsable text, so callers can supply their own default
    /// with ??.
    /// </summary>
    private static double? NullableNumber(JsonNode node)
    {
        return node is not null && double.TryParse(Text(node), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : null;
    }

    /// <summary>
    /// String values come back as-is. Numbers, booleans and objects come back as their JSON text,
    /// so the number 3 becomes "3". A null node gives an empty string.
    /// </summary>
    private static string Text(JsonNode node) { return (node as JsonValue)?.TryGetValue<string>(out string text) == true ? text : node?.ToString() ?? ""; }
    /// <summary>
    /// Trims first and then cuts to at most maximum UTF-16 characters, so "  abc  " with a maximum
    /// of 2 becomes "ab".
    /// </summary>
    private static string Clean(string value, int maximum)
    {
        string trimmed = value.Trim();
        return trimmed[..Math.Min(trimmed.Length, maximum)];
    }

    /// <summary>
    /// JSON booleans return their own value, strings are true only when non-empty, and numbers and
    /// objects are always true.
    /// </summary>
    private static bool JsBoolean(JsonNode node)
    {
        if (node is null) { return false; }
        if (node is JsonValue flagValue && flagValue.TryGetValue<bool>(out bool flag)) { return flag; }
        return node is not JsonValue textValue || !textValue.TryGetValue<string>(out string text) || text.Length > 0;
    }

    /// <summary>
    /// Keeps at most two decimals and drops trailing zeros: 60.00 becomes "60" and 3.456 becomes
    /// "3.46".
    /// </summary>
    private static string Format(double value) { return value.ToString("0.##", CultureInfo.InvariantCulture); }
    /// <summary>
    /// An admin with no AdminLevel is treated as top level here. SafeUser reports it the same way.
    /// </summary>
    private static string Level(AuthenticationUser user) { return user.AdminLevel ?? "super"; }
    /// <summary>
    /// Produces a UTC timestamp with millisecond precision and a literal Z suffix, independent of
    /// culture.
    /// </summary>
    private static string NowIso() { return DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture); }
    /// <summary>
    /// The id is the prefix, the current Unix milliseconds in base 36, and eight hex characters
    /// from four random bytes.
    /// </summary>
    private static string Uid(string prefix) { return $"{prefix}_{ToBase36(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())}_{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4))}"; }
    /// <summary>
    /// Fills the buffer from the right. The do-while writes "0" for zero, and 16 characters exceed
    /// the 13 needed for the largest long. For example, 71 gives 'z' for the remainder 35, then
    /// '1', which reads "1z".
    /// </summary>
    private static string ToBase36(long value)
    {
        Span<char> buffer = stackalloc char[16];
        int position = buffer.Length;
        do
        {
            buffer[--position] = "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(value % 36)];
            value /= 36;
        } while (value > 0);
        return new string(buffer[position..]);
    }
    /// <summary>
    /// Every audit entry gets a fresh "log" id and the current timestamp.
    /// </summary>
    private static AdminAuditEntry Audit(AuthenticationUser user, string action, string detail) { return new AdminAuditEntry(Uid("log"), user.Id, action, detail, NowIso()); }
    private static JsonObject StepJson(AccountWorkflowStep item) { return (new JsonObject(default(JsonNodeOptions?)) { ["id"] = item.Id, ["name"] = item.Name, ["adminLevel"] = item.AdminLevel, ["position"] = item.Position }); }
    /// <summary>
    /// Actor and assignee names are resolved from the snapshot's users. An unknown actor falls back
    /// to a fixed label, and unknown assignees get empty names.
    /// </summary>
    private static JsonObject ActionJson(AdminAccountBatchSnapshot snapshot, AccountWorkflowAction item)
    {
        return (new JsonObject(default(JsonNodeOptions?)) { ["id"] = item.Id, ["instanceId"] = item.InstanceId, ["actorId"] = JsonValue.Create(item.ActorId), ["action"] = item.Action, ["note"] = item.Note, ["fromAssigneeId"] = JsonValue.Create(item.FromAssigneeId), ["toAssigneeId"] = JsonValue.Create(item.ToAssigneeId), ["createdAt"] = item.CreatedAt, ["actorName"] = snapshot.Users.FirstOrDefault(user =>
        {
            return user.Id == item.ActorId;
        })?.DisplayName ?? "系统", ["fromAssigneeName"] = snapshot.Users.FirstOrDefault(user =>
        {
            return user.Id == item.FromAssigneeId;
        })?.DisplayName ?? "", ["toAssigneeName"] = snapshot.Users.FirstOrDefault(user =>
        {
            return user.Id == item.ToAssigneeId;
        })?.DisplayName ?? "" });
    }

    /// <summary>
    /// Copies only a fixed set of user fields into the response.
    /// </summary>
    private static JsonObject SafeUser(AdminUser item)
    {
        JsonObject json = (new JsonObject(default(JsonNodeOptions?)) { ["id"] = item.Id, ["username"] = item.Username, ["role"] = item.Role });
        // 非管理员返回空层级，避免把项目层级误读成管理员层级。
        json["adminLevel"] = ((item.Role == "admin") ? ((item.AdminLevel ?? "super")) : (null));
        json["schoolId"] = JsonValue.Create(item.SchoolId);
        json["classId"] = JsonValue.Create(item.ClassId);
        json["displayName"] = item.DisplayName;
        json["candidateNumber"] = JsonValue.Create(item.CandidateNumber);
        json["mustChangePassword"] = item.MustChangePassword;
        json["totpEnabled"] = item.TotpEnabled;
        json["archived"] = item.ArchivedAt is not null;
        return json;
    }

    private static AdminEndpointResult Success(JsonObject body) { return new AdminEndpointResult(200, body); }
    /// <summary>
    /// Every failure body has ok set to false and a message, next to the chosen HTTP status.
    /// </summary>
    private static AdminEndpointResult Error(int status, string message)
    {
        return new AdminEndpointResult(status, new JsonObject(default(JsonNodeOptions?)) { ["ok"] = false, ["message"] = message });
    }

    /// <summary>
    /// The four snapshots are loaded together by LoadAsync and passed around as one value.
    /// </summary>
    private sealed record WorkflowSnapshots(AdminAccountBatchSnapshot Workflow, AdminOperationalSnapshot Operational, AdminCenterSnapshot Centers, IReadOnlyList<AdminWorkflowResult> Results);
    /// <summary>
    /// For profile-based scopes, ClassName holds the profile's grade text, and Name holds the
    /// candidate's name.
    /// </summary>
    private sealed record WorkflowScope(string SchoolId, string ClassId, string Name, string SchoolName, string ClassName);
    /// <summary>
    /// Exactly one of User and Error is meant to be set. Callers test Error first and read User
    /// only when it is null.
    /// </summary>
    private sealed record ResolvedAdmin(AuthenticationUser User, AdminEndpointResult Error = null)
    {
        public static ResolvedAdmin Failed(AdminEndpointResult error) => new ResolvedAdmin(null, error);
    }
}
