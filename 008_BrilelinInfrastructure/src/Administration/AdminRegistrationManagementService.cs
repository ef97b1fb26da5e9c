/*
 * Handles two admin actions on exam registrations: confirming or revoking a payment, and moving a
 * registration through its multi-step review workflow. Each public method first turns the session
 * token into an active admin through ResolveAsync, then loads the workflow and operational
 * snapshots and finds the registration, its profile and its exam. It checks scope, archive state
 * and request values, computes the new state, and passes it with an audit entry to the write
 * repository in one call. Failures are returned as AdminEndpointResult values carrying ok false
 * and a message, not thrown, and each check that fails returns before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;

namespace Brilelin.Infrastructure.Administration;

internal sealed class AdminRegistrationManagementService : IAdminRegistrationManagementService
{
    private readonly IAuthenticationStateStore _authenticationState;
    private readonly AuthenticationRepository _authenticationRepository;
    /// <summary>
    /// Supplies workflow instances, workflow definitions, admin users, past workflow actions and
    /// number rules, while the operational loader below supplies registrations, profiles and exams.
    /// </summary>
    private readonly AdminAccountBatchSnapshotLoader _workflowSnapshotLoader;
    private readonly AdminOperationalSnapshotLoader _operationalSnapshotLoader;
    private readonly AdminWriteRepository _repository;

    public AdminRegistrationManagementService(IAuthenticationStateStore authenticationState,
        AuthenticationRepository authenticationRepository,
        AdminAccountBatchSnapshotLoader workflowSnapshotLoader,
        AdminOperationalSnapshotLoader operationalSnapshotLoader,
        AdminWriteRepository repository)
    {
        _authenticationState = authenticationState; _authenticationRepository = authenticationRepository; _workflowSnapshotLoader = workflowSnapshotLoader; _operationalSnapshotLoader = operationalSnapshotLoader; _repository = repository;
    }

    public async Task<AdminEndpointResult> UpdatePaymentAsync(string sessionToken,
        string registrationId,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null) return resolved.Error;
        // The null-forgiving operator holds because ResolveAsync sets Error to null only on the
        // path that also sets User.
        var user = resolved.User!;
        await _workflowSnapshotLoader.LoadAsync(cancellationToken);
        var operationalSnapshot = await _operationalSnapshotLoader.LoadAsync(cancellationToken);
        var registration = operationalSnapshot.Registrations.FirstOrDefault(item => item.Id == registrationId);
        var profile = operationalSnapshot.Profiles.FirstOrDefault(item => item.UserId == registration?.UserId);
        // A missing registration, a missing profile and an out-of-scope profile all give the same
        // 404, so the caller cannot tell which one applied.
        if (registration is null || profile is null || !InScope(user, profile)) return Error(404, "缴费记录不存在或不在当前管理范围内");
        if (registration.Status != "approved") return Error(409, "报名审核通过后才能确认缴费");
        var exam = operationalSnapshot.Exams.FirstOrDefault(item => item.Id == registration.ExamId);
        // The exam counts as archived only when archivedAt is a JSON string, and a missing exam
        // gives null here, so payment changes still go through.
        if (OptionalString(exam?.Data, "archivedAt") is not null) return Error(409, "该考试已归档，缴费记录已冻结");
        // The status defaults to paid whenever body.status is falsy under JavaScript rules, so {}
        // or {"status":""} or {"status":0} mean paid. {"status":"unpaid"} means unpaid, and
        // {"status":true} becomes the text "true" and fails with 400.
        var nextStatus = JsBoolean(body["status"]) ? Text(body["status"]) : "paid";
        if (nextStatus is not ("paid" or "unpaid")) return Error(400, "缴费状态无效");
        if (registration.PaymentStatus == nextStatus) return Error(409, $"该考生已经是{(nextStatus == "paid" ? "已缴费" : "待缴费")}状态");
        // Revoking a payment writes null for both paidAt and paidBy, which clears the earlier
        // confirmation.
        var paidAt = nextStatus == "paid" ? NowIso() : null;
        var paidBy = nextStatus == "paid" ? user.Id : null;
        var student = profile.Data["name"]?.GetValue<string>();
        var number = registration.Data["registrationNumber"]?.GetValue<string>() ?? "";
        var examName = exam?.Data["name"]?.GetValue<string>() ?? registration.ExamId;
        // The audit detail uses the student's name, or the registration number when the name is
        // missing or empty, followed by the exam name or, if that is missing, the exam id.
        await _repository.UpdateRegistrationPaymentAsync(registration.Id, nextStatus, paidAt, paidBy, Audit(user, nextStatus == "paid" ? "标记考生已缴费" : "撤销考生缴费确认", (string.IsNullOrEmpty(student) ? number : student) + " · " + examName), cancellationToken);
        return Success(new JsonObject { ["ok"] = true, ["payment"] = new JsonObject { ["registrationId"] = registration.Id, ["status"] = nextStatus, ["paidAt"] = paidAt, ["paidBy"] = paidBy, ["paidByName"] = nextStatus == "paid" ? user.DisplayName : "" } });
    }

    public async Task<AdminEndpointResult> ReviewAsync(string sessionToken,
        string registrationId,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null) return resolved.Error;
        var user = resolved.User!;
        var snapshot = await _workflowSnapshotLoader.LoadAsync(cancellationToken);
        var operationalSnapshot = await _operationalSnapshotLoader.LoadAsync(cancellationToken);
        var registration = operationalSnapshot.Registrations.FirstOrDefault(item => item.Id == registrationId);
        if (registration is null) return Error(404, "报名记录不存在");
        var exam = operationalSnapshot.Exams.FirstOrDefault(item => item.Id == registration.ExamId);
        if (OptionalString(exam?.Data, "archivedAt") is not null) return Error(409, "该考试已归档，报名流程已冻结");
        var profile = operationalSnapshot.Profiles.FirstOrDefault(item => item.UserId == registration.UserId);
        // Super admins skip the scope check even when no profile exists, while other levels need a
        // profile inside their scope.
        if (Level(user) != "super" && (profile is null || !InScope(user, profile))) return Error(403, "该报名不在你的数据范围内");
        var status = Text(body["status"]);
        if (status is not ("approved" or "rejected")) return Error(400, "审核状态无效");
        // Only one pending registration_review instance for this registration can be acted on, so
        // completed or rejected flows return 409.
        var instance = snapshot.Instances.FirstOrDefault(item => item.BusinessType == "registration_review" && item.BusinessId == registration.Id && item.Status == "pending");
        if (instance is null) return Error(409, "当前没有待处理的报名审核流程");
        var workflow = snapshot.Workflows.FirstOrDefault(item => item.Id == instance.WorkflowId);
        var currentStep = workflow?.Steps.FirstOrDefault(item => item.Position == instance.CurrentStep);
        if (workflow is null || currentStep is null) return Error(409, "报名审核流程状态异常");
        // A non-super admin must be both the current assignee and of the step's admin level, while
        // a super admin may act on any step.
        if (Level(user) != "super" && (instance.AssigneeId != user.Id || currentStep.AdminLevel != Level(user))) return Error(403, "该流程当前未分配给你，可由当前处理人转交");

        // The note is trimmed and then cut to 300 characters.
        var reviewNote = Clean(Text(body["reviewNote"]), 300);
        // The action first records the current assignee as its source and no target, and only the
        // advancing branch below fills in ToAssigneeId.
        var action = new AccountWorkflowAction(Uid("flow_action"), instance.Id, user.Id, status == "approved" ? "approve" : "reject", reviewNote, instance.AssigneeId, null, NowIso());
        var nextInstance = instance;
        // The deep clone keeps the edits below from changing the registration data held in the
        // snapshot.
        var nextRegistration = registration.Data.DeepClone().AsObject();
        if (status == "rejected")
        {
            nextInstance = instance with { Status = "rejected", CompletedAt = NowIso(), AssigneeId = null };
            nextRegistration["status"] = "rejected";
            nextRegistration["reviewNote"] = reviewNote;
            nextRegistration["reviewedAt"] = NowIso();
        }
        else if (instance.CurrentStep < workflow.Steps.Count)
        {
            var nextStep = workflow.Steps.FirstOrDefault(item => item.Position == instance.CurrentStep + 1);
            // If no step has position CurrentStep + 1, nextStep is null, no assignee is chosen,
            // and the 409 below names a generic next step.
            var assignee = nextStep is null ? null : SelectAssignee(snapshot, nextStep.AdminLevel, profile);
            // This return happens before any write, so the instance stays on its current step with
            // its current assignee.
            if (assignee is null) return Error(409, $"没有可承接“{nextStep?.Name ?? "下一审批步骤"}”的管理员");
            nextInstance = instance with { CurrentStep = instance.CurrentStep + 1, AssigneeId = assignee.Id };
            action = action with { ToAssigneeId = assignee.Id };
            // Between steps the registration stays pending and only its review note changes.
            nextRegistration["status"] = "pending";
            nextRegistration["reviewNote"] = reviewNote;
        }
        else
        {
            var applicant = snapshot.Users.FirstOrDefault(item => item.Id == registration.UserId);
            // Final approval needs the applicant's candidate number, because it becomes the
            // registration number. Without one nothing is written.
            if (string.IsNullOrEmpty(applicant?.CandidateNumber))
                return Error(409, "考生账户尚未分配报名号，请先在报名号管理中完成分配");
            nextInstance = instance with { Status = "approved", CompletedAt = NowIso(), AssigneeId = null };
            nextRegistration["status"] = "approved";
            nextRegistration["reviewNote"] = reviewNote;
            nextRegistration["reviewedAt"] = NowIso();
            nextRegistration["registrationNumber"] = applicant.CandidateNumber;
            // The first active number rule is used, or the registration keeps the rule id it
            // already has when no rule is active.
            nextRegistration["numberRuleId"] = snapshot.NumberRules.FirstOrDefault(item => item.Active)?.Id ?? OptionalString(nextRegistration, "numberRuleId");
        }

        var studentName = profile?.Data["name"]?.GetValue<string>() ?? registration.UserId;
        var examName = exam?.Data["name"]?.GetValue<string>() ?? "";
        // Each field falls back to the stored registration value when the clone lacks it. The
        // payment fields pass through unchanged because review never edits them.
        await _repository.ProcessRegistrationWorkflowAsync(nextInstance, action, registration.Id,
            nextRegistration["status"]?.GetValue<string>() ?? registration.Status,
            nextRegistration["paymentStatus"]?.GetValue<string>() ?? registration.PaymentStatus,
            OptionalString(nextRegistration, "paidAt"), OptionalString(nextRegistration, "paidBy"), OptionalString(nextRegistration, "reviewedAt"),
            nextRegistration["reviewNote"]?.GetValue<string>() ?? "", nextRegistration["registrationNumber"]?.GetValue<string>() ?? "", OptionalString(nextRegistration, "numberRuleId"), Audit(user, status == "approved" ? "处理报名审核流程" : "退回考试报名", studentName + " · " + examName), cancellationToken);
        // The workflow JSON is built from the snapshot loaded before the write, with the new
        // action appended to it.
        return Success(new JsonObject { ["ok"] = true, ["registration"] = nextRegistration, ["workflow"] = WorkflowJson(snapshot, nextInstance, action) });
    }

    /// <summary>
    /// Chooses the least-loaded eligible admin, meaning an active admin of the requested level who
    /// matches the profile's school, or its school and class for class level. Any other level
    /// yields no one. For example, A with 2 pending items loses to B with 1, and with equal pending
    /// counts fewer past assignments win, then the earlier CreatedAt, then the lower Id. Counts
    /// come from the snapshot and do not include the transition being made.
    /// </summary>
    private static AdminUser? SelectAssignee(AdminAccountBatchSnapshot snapshot, string level, OperationalProfile? profile)
    {
        var pending = snapshot.Instances.Where(item => item.Status == "pending" && item.AssigneeId is not null).GroupBy(item => item.AssigneeId!).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        var assigned = snapshot.Actions.Where(item => item.ToAssigneeId is not null).GroupBy(item => item.ToAssigneeId!).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        return snapshot.Users.Where(item => item.Role == "admin" && item.Active && item.AdminLevel == level &&
                (level switch { "super" => true, "school" => profile?.SchoolId is not null && item.SchoolId == profile.SchoolId, "class" => profile?.SchoolId is not null && profile.ClassId is not null && item.SchoolId == profile.SchoolId && item.ClassId == profile.ClassId, _ => false }))
            .OrderBy(item => pending.GetValueOrDefault(item.Id)).ThenBy(item => assigned.GetValueOrDefault(item.Id)).ThenBy(item => item.CreatedAt, StringComparer.Ordinal).ThenBy(item => item.Id, StringComparer.Ordinal).FirstOrDefault();
    }

    private static JsonObject WorkflowJson(AdminAccountBatchSnapshot snapshot, AccountWorkflowInstance instance, AccountWorkflowAction action)
    {
        var workflow = snapshot.Workflows.FirstOrDefault(item => item.Id == instance.WorkflowId);
        var assignee = snapshot.Users.FirstOrDefault(item => item.Id == instance.AssigneeId);
        // The history covers only this instance's stored actions plus the action just created,
        // which has not yet been reloaded from storage.
        var actions = snapshot.Actions.Where(item => item.InstanceId == instance.Id).Append(action).Select(item => ActionJson(snapshot, item)).ToArray();
        return new JsonObject
        {
            ["id"] = instance.Id, ["workflowId"] = instance.WorkflowId, ["businessType"] = instance.BusinessType, ["businessId"] = instance.BusinessId,
            ["status"] = instance.Status, ["currentStep"] = instance.CurrentStep, ["assigneeId"] = instance.AssigneeId, ["createdAt"] = instance.CreatedAt, ["completedAt"] = instance.CompletedAt,
            ["workflowName"] = workflow?.Name ?? "未命名流程", ["steps"] = new JsonArray((workflow?.Steps ?? []).Select(StepJson).ToArray()),
            ["currentStepDetail"] = workflow is null ? null : workflow.Steps.FirstOrDefault(item => item.Position == instance.CurrentStep) is { } step ? StepJson(step) : null,
            ["assignee"] = assignee is null ? null : SafeUser(assignee), ["actions"] = new JsonArray(actions)
        };
    }

    /// <summary>
    /// Every authentication failure gives the same 401 message, and only an authenticated non-admin
    /// gets 403.
    /// </summary>
    private async Task<ResolvedAdmin> ResolveAsync(string? token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(token)) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        var userId = await _authenticationState.GetSessionUserIdAsync(token);
        if (userId is null) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        var user = await _authenticationRepository.FindUserByIdAsync(userId, cancellationToken);
        if (user is null || !user.Active || user.ArchivedAt is not null) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        return user.Role == "admin" ? new ResolvedAdmin(user, null) : ResolvedAdmin.Failed(Error(403, "当前账号无权执行此操作"));
    }

    /// <summary>
    /// School level compares school ids, and every other non-super level, including class, compares
    /// only class ids. A null id on the admin denies access.
    /// </summary>
    private static bool InScope(AuthenticationUser user, OperationalProfile profile) => Level(user) switch { "super" => true, "school" => user.SchoolId is not null && profile.SchoolId == user.SchoolId, _ => user.ClassId is not null && profile.ClassId == user.ClassId };
    /// <summary>
    /// Follows JavaScript truthiness. Null is false, objects and arrays are true, booleans are
    /// themselves, strings are true when non-empty, numbers are true when non-zero and not NaN, and
    /// other values are true.
    /// </summary>
    private static bool JsBoolean(JsonNode? node) { if (node is null) return false; if (node is not JsonValue value) return true; if (value.TryGetValue<bool>(out var boolean)) return boolean; if (value.TryGetValue<string>(out var text)) return text.Length > 0; return value.TryGetValue<double>(out var number) ? number != 0 && !double.IsNaN(number) : true; }
    private static string? OptionalString(JsonObject? value, string property) => value?[property] is JsonValue item && item.TryGetValue<string>(out var text) ? text : null;
    /// <summary>
    /// Values that are not strings are serialized, so the number 1 becomes "1" and a missing node
    /// becomes "".
    /// </summary>
    private static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node?.ToString() ?? "";
    private static string Clean(string value, int maximum) { var text = value.Trim(); return text[..Math.Min(text.Length, maximum)]; }
    private static string Level(AuthenticationUser user) => user.AdminLevel ?? "super";
    /// <summary>
    /// Produces UTC with millisecond precision and a Z suffix, so the stamps sort correctly as
    /// plain strings.
    /// </summary>
    private static string NowIso() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    /// <summary>
    /// An id is the prefix, the base-36 Unix milliseconds, and 8 random hex characters. For
    /// example, prefix log at 1000 ms gives log_rs_ followed by 8 hex digits.
    /// </summary>
    private static string Uid(string prefix) => $"{prefix}_{ToBase36(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())}_{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4))}";
    private static string ToBase36(long value)
    {
        // Sixteen slots are enough because a positive long needs at most 13 base-36 digits. Digits
        // are filled from the right end.
        Span<char> digits = stackalloc char[16]; var index = digits.Length; const string alphabet = "0123456789abcdefghijklmnopqrstuvwxyz";
        // The do-while form still writes a single "0" when the value is zero.
        do { digits[--index] = alphabet[(int)(value % 36)]; value /= 36; } while (value > 0);
        return new string(digits[index..]);
    }
    private static AdminAuditEntry Audit(AuthenticationUser user, string action, string detail) => new(Uid("log"), user.Id, action, detail, NowIso());
    private static JsonObject StepJson(AccountWorkflowStep item) => new() { ["id"] = item.Id, ["name"] = item.Name, ["adminLevel"] = item.AdminLevel, ["position"] = item.Position };
    private static JsonObject ActionJson(AdminAccountBatchSnapshot snapshot, AccountWorkflowAction item) => new() { ["id"] = item.Id, ["instanceId"] = item.InstanceId, ["actorId"] = item.ActorId, ["action"] = item.Action, ["note"] = item.Note, ["fromAssigneeId"] = item.FromAssigneeId, ["toAssigneeId"] = item.ToAssigneeId, ["createdAt"] = item.CreatedAt, ["actorName"] = snapshot.Users.FirstOrDefault(user => user.Id == item.ActorId)?.DisplayName ?? "系统", ["fromAssigneeName"] = snapshot.Users.FirstOrDefault(user => user.Id == item.FromAssigneeId)?.DisplayName ?? "", ["toAssigneeName"] = snapshot.Users.FirstOrDefault(user => user.Id == item.ToAssigneeId)?.DisplayName ?? "" };
    /// <summary>
    /// Admin level is reported only for admins, defaulting to super, and the archive timestamp is
    /// reduced to a boolean.
    /// </summary>
    private static JsonObject SafeUser(AdminUser item) => new() { ["id"] = item.Id, ["username"] = item.Username, ["role"] = item.Role, ["adminLevel"] = item.Role == "admin" ? item.AdminLevel ?? "super" : null, ["schoolId"] = item.SchoolId, ["classId"] = item.ClassId, ["displayName"] = item.DisplayName, ["candidateNumber"] = item.CandidateNumber, ["mustChangePassword"] = item.MustChangePassword, ["totpEnabled"] = item.TotpEnabled, ["archived"] = item.ArchivedAt is not null };
    private static AdminEndpointResult Success(JsonObject body) => new(200, body);
    private static AdminEndpointResult Error(int status, string message) => new(status, new JsonObject { ["ok"] = false, ["message"] = message });

    /// <summary>
    /// The code here builds it either with a user and no error or, through Failed, with only an
    /// error.
    /// </summary>
    private sealed record ResolvedAdmin(AuthenticationUser? User, AdminEndpointResult? Error)
    {
        public static ResolvedAdmin Failed(AdminEndpointResult error) => new(null, error);
    }
}
