/*
 * Serves three read-only admin endpoints (candidates, registrations and payments) as JSON bodies.
 * Each request first turns the session token into an active admin account, then loads two
 * snapshots and builds the response in memory. Profiles are filtered by the admin's scope level,
 * stored JSON is deep-cloned, and users, exams, subjects and workflow instances are joined in.
 * Auth failures return 401 or 403 with an `ok=false` body, and successes return 200.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Application.Administration;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Holds only the injected services. Every call loads fresh snapshots, so no data is cached between
/// requests.
/// </summary>
internal sealed class AdminOperationalReadService(
    IAuthenticationStateStore authenticationState,
    AuthenticationRepository authenticationRepository,
    AdminAccountBatchSnapshotLoader workflowSnapshotLoader,
    AdminOperationalSnapshotLoader operationalSnapshotLoader) : Brilelin.Application.Administration.IAdminOperationalReadService
{
    /// <summary>
    /// Each public endpoint passes a resource key to ExecuteAsync, which picks the builder.
    /// </summary>
    public Task<AdminEndpointResult> GetCandidatesAsync(string sessionToken, CancellationToken cancellationToken) => ExecuteAsync(sessionToken, "candidates", cancellationToken);

    public Task<AdminEndpointResult> GetRegistrationsAsync(string sessionToken, CancellationToken cancellationToken) => ExecuteAsync(sessionToken, "registrations", cancellationToken);

    public Task<AdminEndpointResult> GetPaymentsAsync(string sessionToken, CancellationToken cancellationToken) => ExecuteAsync(sessionToken, "payments", cancellationToken);

    /// <summary>
    /// Snapshots are loaded only after authentication passes, so rejected requests never touch
    /// them. Any key other than "candidates" or "registrations" falls through to Payments.
    /// </summary>
    private async Task<AdminEndpointResult> ExecuteAsync(string sessionToken, string resource, CancellationToken cancellationToken)
    {
        // ResolveAsync fills either the user or the error, so once the error is null the `user!`
        // uses below cannot be null.
        var (user, error) = await ResolveAsync(sessionToken, cancellationToken);
        if (error is not null) return error;
        var workflow = await workflowSnapshotLoader.LoadAsync(cancellationToken);
        var operational = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        return resource switch
        {
            "candidates" => Candidates(user!, workflow, operational),
            "registrations" => Registrations(user!, workflow, operational),
            _ => Payments(user!, workflow, operational)
        };
    }

    /// <summary>
    /// Builds one entry per in-scope profile, merged with its account fields, its registrations and
    /// its profile-change workflow. Schools and classes are limited to active rows: super admins
    /// see all of them, and others see only their school's. Class-level admins also get every class
    /// of their school.
    /// </summary>
    private static AdminEndpointResult Candidates(AuthenticationUser user, AdminAccountBatchSnapshot workflow, AdminOperationalSnapshot operational)
    {
        var data = operational.Profiles.Where(profile => InScope(user, profile)).Select(profile =>
        {
            // Cloning keeps the edits below from changing the snapshot's stored profile data.
            var item = profile.Data.DeepClone().AsObject();
            var account = operational.Users.FirstOrDefault(user => user.Id == profile.UserId);
            var id = item["idNumber"]?.GetValue<string>() ?? "";
            // Placeholder IDs starting with "PENDING-" are shown as a fixed notice instead of
            // being masked.
            item["idNumberMasked"] = id.StartsWith("PENDING-", StringComparison.Ordinal) ? "待考生补充" : MaskId(id);
            // Without a linked account, any username already present in the profile data is left
            // as is.
            if (account is not null) item["username"] = account.Username;
            item["candidateNumber"] = account?.CandidateNumber ?? "";
            item["mustChangePassword"] = account?.MustChangePassword ?? false;
            item["accountArchived"] = account?.ArchivedAt is not null;
            item["archivedAt"] = account?.ArchivedAt is null ? null : account.ArchivedAt;
            // An empty string is written when no archiving user can be found.
            item["archivedByName"] = operational.Users.FirstOrDefault(user => user.Id == account?.ArchivedBy)?.DisplayName ?? "";
            // Newest registrations come first. Dates that fail to parse become MinValue and sort
            // last.
            item["registrations"] = new JsonArray(operational.Registrations.Where(item => item.UserId == profile.UserId).OrderByDescending(item => ParseDate(item.CreatedAt)).Select(item => (JsonNode)RegistrationJson(workflow, operational, item)).ToArray());
            // The profile-change workflow is keyed by the profile's own Id, not its UserId.
            item["workflow"] = WorkflowInstance(workflow, "profile_change", profile.Id) is { } step ? WorkflowJson(workflow, step) : null;
            return (JsonNode)item;
        }).ToArray();
        var schools = workflow.Schools.Where(item => item.Active && (Level(user) == "super" || item.Id == user.SchoolId)).Select(SchoolJson).ToArray();
        var classes = workflow.Classes.Where(item => item.Active && (Level(user) == "super" || item.SchoolId == user.SchoolId)).Select(ClassJson).ToArray();
        return Success(new JsonObject { ["ok"] = true, ["candidates"] = new JsonArray(data), ["schools"] = new JsonArray(schools), ["classes"] = new JsonArray(classes) });
    }

    /// <summary>
    /// Lists every registration whose owning profile exists and is in scope. Registrations without
    /// a profile are dropped by returning null and filtering afterwards.
    /// </summary>
    private static AdminEndpointResult Registrations(AuthenticationUser user, AdminAccountBatchSnapshot workflow, AdminOperationalSnapshot operational)
    {
        var data = operational.Registrations.Select(registration =>
        {
            var profile = operational.Profiles.FirstOrDefault(item => item.UserId == registration.UserId);
            if (profile is null || !InScope(user, profile)) return null;
            var item = RegistrationJson(workflow, operational, registration);
            var candidate = profile.Data.DeepClone().AsObject();
            candidate["idNumber"] = MaskId(candidate["idNumber"]?.GetValue<string>() ?? "");
            item["candidate"] = candidate;
            var klass = workflow.Classes.FirstOrDefault(item => item.Id == profile.ClassId);
            // The school name falls back to the profile's "school" field when the school row is
            // missing.
            item["schoolName"] = workflow.Schools.FirstOrDefault(item => item.Id == profile.SchoolId)?.Name ?? profile.Data["school"]?.GetValue<string>() ?? "";
            item["gradeName"] = klass?.Grade ?? "";
            // The class name falls back to the profile's "grade" field when no class row matches.
            item["className"] = klass?.Name ?? profile.Data["grade"]?.GetValue<string>() ?? "";
            return item;
        }).Where(item => item is not null).Cast<JsonObject>().ToArray();
        return Success(new JsonObject { ["ok"] = true, ["registrations"] = new JsonArray(data) });
    }

    /// <summary>
    /// Like Registrations, but only registrations with status "approved" are included.
    /// </summary>
    private static AdminEndpointResult Payments(AuthenticationUser user, AdminAccountBatchSnapshot workflow, AdminOperationalSnapshot operational)
    {
        var data = operational.Registrations.Where(item => item.Status == "approved").Select(registration =>
        {
            var profile = operational.Profiles.FirstOrDefault(item => item.UserId == registration.UserId);
            if (profile is null || !InScope(user, profile)) return null;
            var item = RegistrationJson(workflow, operational, registration);
            var candidate = profile.Data.DeepClone().AsObject();
            candidate["idNumber"] = MaskId(candidate["idNumber"]?.GetValue<string>() ?? "");
            item["candidate"] = candidate;
            var klass = workflow.Classes.FirstOrDefault(item => item.Id == profile.ClassId);
            item["schoolName"] = workflow.Schools.FirstOrDefault(item => item.Id == profile.SchoolId)?.Name ?? profile.Data["school"]?.GetValue<string>() ?? "";
            item["gradeName"] = klass?.Grade ?? "";
            item["className"] = klass?.Name ?? profile.Data["grade"]?.GetValue<string>() ?? "";
            item["amountDue"] = AmountDue(item["subjects"] as JsonArray);
            item["paidByName"] = operational.Users.FirstOrDefault(item => item.Id == registration.PaidBy)?.DisplayName ?? "";
            return item;
        }).Where(item => item is not null).Cast<JsonObject>().ToArray();
        // The scope label describes which schools and classes the list covers.
        return Success(new JsonObject { ["ok"] = true, ["scopeLabel"] = ScopeLabel(user, workflow), ["canConfirmPayment"] = true, ["canUpdatePayment"] = true, ["registrations"] = new JsonArray(data) });
    }

    /// <summary>
    /// Clones the registration data and adds the exam, the chosen subjects, the amount due, the
    /// payer's name and the review workflow. If the exam is missing, "exam" is null and the
    /// subjects list is empty.
    /// </summary>
    private static JsonObject RegistrationJson(AdminAccountBatchSnapshot workflow, AdminOperationalSnapshot operational, OperationalRegistration registration)
    {
        var item = registration.Data.DeepClone().AsObject();
        var exam = operational.Exams.FirstOrDefault(item => item.Id == registration.ExamId);
        // A missing "subjectIds" array gives an empty set, which leads to no subjects and an
        // amountDue of 0.
        var subjectIds = item["subjectIds"]?.AsArray().Select(item => item?.GetValue<string>() ?? "").ToHashSet(StringComparer.Ordinal) ?? [];
        item["exam"] = exam?.Data.DeepClone();
        // Only exam subjects whose "id" appears in subjectIds are kept, in the exam's own order.
        item["subjects"] = new JsonArray((exam?.Subjects ?? []).Where(item => subjectIds.Contains(item["id"]?.GetValue<string>() ?? "")).Select(item => (JsonNode)item.DeepClone()).ToArray());
        item["amountDue"] = AmountDue(item["subjects"] as JsonArray);
        item["paidByName"] = operational.Users.FirstOrDefault(item => item.Id == registration.PaidBy)?.DisplayName ?? "";
        item["workflow"] = WorkflowInstance(workflow, "registration_review", registration.Id) is { } step ? WorkflowJson(workflow, step) : null;
        return item;
    }

    /// <summary>
    /// Prefers the pending instance for the business item. Otherwise it returns the first instance
    /// of any status, or null when none exists.
    /// </summary>
    private static AccountWorkflowInstance? WorkflowInstance(AdminAccountBatchSnapshot snapshot, string businessType, string businessId)
        => snapshot.Instances.FirstOrDefault(item => item.BusinessType == businessType && item.BusinessId == businessId && item.Status == "pending")
           ?? snapshot.Instances.FirstOrDefault(item => item.BusinessType == businessType && item.BusinessId == businessId);

    /// <summary>
    /// A missing workflow definition yields a default name and an empty steps array. The current
    /// step is matched by Position, not by Id.
    /// </summary>
    private static JsonObject WorkflowJson(AdminAccountBatchSnapshot snapshot, AccountWorkflowInstance instance)
    {
        var workflow = snapshot.Workflows.FirstOrDefault(item => item.Id == instance.WorkflowId);
        var assignee = snapshot.Users.FirstOrDefault(item => item.Id == instance.AssigneeId);
        var actions = snapshot.Actions.Where(item => item.InstanceId == instance.Id).Select(item => ActionJson(snapshot, item)).ToArray();
        var currentStep = workflow?.Steps.FirstOrDefault(item => item.Position == instance.CurrentStep);
        return new JsonObject
        {
            ["id"] = instance.Id, ["workflowId"] = instance.WorkflowId, ["businessType"] = instance.BusinessType, ["businessId"] = instance.BusinessId,
            ["status"] = instance.Status, ["currentStep"] = instance.CurrentStep, ["assigneeId"] = instance.AssigneeId, ["createdAt"] = instance.CreatedAt,
            ["completedAt"] = instance.CompletedAt, ["workflowName"] = workflow?.Name ?? "未命名流程",
            ["steps"] = new JsonArray((workflow?.Steps ?? []).Select(StepJson).ToArray()),
            ["currentStepDetail"] = currentStep is null ? null : StepJson(currentStep),
            ["assignee"] = assignee is null ? null : SafeUser(assignee), ["actions"] = new JsonArray(actions)
        };
    }

    /// <summary>
    /// Missing token, unknown session, missing user, inactive user and archived user all return the
    /// same 401 message. Only an active user whose role is not "admin" gets 403.
    /// </summary>
    private async Task<ResolvedAdmin> ResolveAsync(string? token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(token)) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        var id = await authenticationState.GetSessionUserIdAsync(token);
        if (id is null) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        var user = await authenticationRepository.FindUserByIdAsync(id, cancellationToken);
        if (user is null || !user.Active || user.ArchivedAt is not null) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        return user.Role == "admin" ? new ResolvedAdmin(user, null) : ResolvedAdmin.Failed(Error(403, "当前账号无权执行此操作"));
    }

    /// <summary>
    /// School-level admins need a non-null SchoolId to match. Any level other than "super" or
    /// "school" is matched by ClassId, and an admin with no class matches nothing.
    /// </summary>
    private static bool InScope(AuthenticationUser user, OperationalProfile profile) => Level(user) switch
    {
        "super" => true,
        "school" => user.SchoolId is not null && profile.SchoolId == user.SchoolId,
        _ => user.ClassId is not null && profile.ClassId == user.ClassId
    };

    /// <summary>
    /// For example, a class-level admin gets "SchoolName · ClassName". Unbound or missing rows are
    /// replaced by the fixed fallback texts.
    /// </summary>
    private static string ScopeLabel(AuthenticationUser user, AdminAccountBatchSnapshot snapshot)
    {
        if (Level(user) == "super") return "全部学校与班级";
        var school = snapshot.Schools.FirstOrDefault(item => item.Id == user.SchoolId)?.Name ?? "未绑定学校";
        if (Level(user) == "school") return school;
        var klass = snapshot.Classes.FirstOrDefault(item => item.Id == user.ClassId)?.Name ?? "未绑定班级";
        return $"{school} · {klass}";
    }

    /// <summary>
    /// Sums each subject's "fee", treating a missing fee as 0 and skipping non-object elements,
    /// then rounds to 2 places away from zero. For example, fees 10 and 0.125 give 10.125, which
    /// becomes 10.13.
    /// </summary>
    private static double AmountDue(JsonArray? subjects) => Math.Round(subjects?.OfType<JsonObject>().Sum(item => item["fee"]?.GetValue<double>() ?? 0) ?? 0, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Values of 8 characters or fewer are returned unmasked. Longer values keep their first 4 and
    /// last 4 characters with exactly eight asterisks between, so an 18-character ID becomes 16
    /// characters.
    /// </summary>
    private static string MaskId(string value) => value.Length <= 8 ? value : $"{value[..4]}********{value[^4..]}";

    /// <summary>
    /// A string without an offset is read as UTC. Failure returns MinValue instead of throwing.
    /// </summary>
    private static DateTimeOffset ParseDate(string value) => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : DateTimeOffset.MinValue;

    /// <summary>
    /// An admin with no AdminLevel is treated as a super admin everywhere scope is checked.
    /// </summary>
    private static string Level(AuthenticationUser user) => user.AdminLevel ?? "super";

    private static JsonObject SchoolJson(AdminSchool item) => new() { ["id"] = item.Id, ["name"] = item.Name, ["code"] = item.Code, ["address"] = item.Address, ["isSourceSchool"] = item.IsSourceSchool, ["isAdmissionSchool"] = item.IsAdmissionSchool, ["active"] = item.Active };

    private static JsonObject ClassJson(AdminClass item) => new() { ["id"] = item.Id, ["schoolId"] = item.SchoolId, ["name"] = item.Name, ["grade"] = item.Grade, ["active"] = item.Active };

    private static JsonObject StepJson(AccountWorkflowStep item) => new() { ["id"] = item.Id, ["name"] = item.Name, ["adminLevel"] = item.AdminLevel, ["position"] = item.Position };

    /// <summary>
    /// Unknown actors are shown with a fixed system label, and unknown from/to assignees as empty
    /// strings.
    /// </summary>
    private static JsonObject ActionJson(AdminAccountBatchSnapshot snapshot, AccountWorkflowAction item)
    {
        var actor = snapshot.Users.FirstOrDefault(user => user.Id == item.ActorId)?.DisplayName ?? "系统";
        var from = snapshot.Users.FirstOrDefault(user => user.Id == item.FromAssigneeId)?.DisplayName ?? "";
        var to = snapshot.Users.FirstOrDefault(user => user.Id == item.ToAssigneeId)?.DisplayName ?? "";
        return new() { ["id"] = item.Id, ["instanceId"] = item.InstanceId, ["actorId"] = item.ActorId, ["action"] = item.Action, ["note"] = item.Note, ["fromAssigneeId"] = item.FromAssigneeId, ["toAssigneeId"] = item.ToAssigneeId, ["createdAt"] = item.CreatedAt, ["actorName"] = actor, ["fromAssigneeName"] = from, ["toAssigneeName"] = to };
    }

    /// <summary>
    /// Exposes only the listed account fields. adminLevel is set only for admin accounts,
    /// defaulting to "super".
    /// </summary>
    private static JsonObject SafeUser(AdminUser item) => new() { ["id"] = item.Id, ["username"] = item.Username, ["role"] = item.Role, ["adminLevel"] = item.Role == "admin" ? item.AdminLevel ?? "super" : null, ["schoolId"] = item.SchoolId, ["classId"] = item.ClassId, ["displayName"] = item.DisplayName, ["candidateNumber"] = item.CandidateNumber, ["mustChangePassword"] = item.MustChangePassword, ["totpEnabled"] = item.TotpEnabled, ["archived"] = item.ArchivedAt is not null };

    private static AdminEndpointResult Success(JsonObject body) => new(200, body);

    private static AdminEndpointResult Error(int status, string message) => new(status, new JsonObject { ["ok"] = false, ["message"] = message });

    /// <summary>
    /// Exactly one of User or Error is set. Failed builds the error case.
    /// </summary>
    private sealed record ResolvedAdmin(AuthenticationUser? User, AdminEndpointResult? Error)
    {
        public static ResolvedAdmin Failed(AdminEndpointResult error) => new(null, error);
    }
}
