/*
 * Serves three admin endpoints for candidate accounts: archiving or restoring every candidate in a
 * class or grade, resetting one candidate's password, and reviewing a candidate's profile-change
 * workflow. Each public method first turns the session token into an active admin through
 * ResolveAsync and returns its error result unchanged if that fails. It then checks the admin
 * level and loads two snapshots: one holding users, classes and workflows, and one holding
 * profiles. The change is worked out in memory and saved through one repository call that also
 * carries an audit entry. Every result is an AdminEndpointResult with a status code and a JSON
 * body; errors carry ok=false and a message.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;

namespace Brilelin.Infrastructure.Administration;

internal sealed class AdminCandidateManagementService(
    IAuthenticationStateStore authenticationState,
    AuthenticationRepository authenticationRepository,
    PasswordCompatibilityService passwords,
    AdminAccountBatchSnapshotLoader workflowSnapshotLoader,
    AdminOperationalSnapshotLoader operationalSnapshotLoader,
    AdminWriteRepository repository) : IAdminCandidateManagementService
{
    public async Task<AdminEndpointResult> ArchiveAccountsAsync(
        string? sessionToken,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null) return resolved.Error;
        var user = resolved.User!;
        // Only school-level admins pass this check; an admin with no AdminLevel counts as super
        // through Level and is rejected here.
        if (Level(user) != "school") return Error(403, "考生账户归档由校级管理员负责");

        // Clean trims each value and cuts it to at most 20 or 100 characters before it is compared
        // with class ids or grades.
        var scopeType = Clean(Text(body["scopeType"]), 20);
        var scopeValue = Clean(Text(body["scopeValue"]), 100);
        // Uses JavaScript-style truthiness: true archives the accounts and false restores them.
        var archived = JsBoolean(body["archived"]);
        if (scopeType is not ("class" or "grade") || scopeValue.Length == 0)
            return Error(400, "请选择要归档的班级或年级");

        var workflow = await workflowSnapshotLoader.LoadAsync(cancellationToken);
        var operational = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        var schoolClasses = workflow.Classes
            .Where(item => item.SchoolId == user.SchoolId)
            .ToArray();
        // The search covers only this school's classes. A class id from another school therefore
        // gives an empty set and a 404. Grade scope collects every class in the school whose Grade
        // equals the value.
        var targetClassIds = scopeType == "class"
            ? schoolClasses.Where(item => item.Id == scopeValue).Select(item => item.Id).ToHashSet(StringComparer.Ordinal)
            : schoolClasses.Where(item => item.Grade == scopeValue).Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        if (targetClassIds.Count == 0) return Error(404, "所选班级或年级不在本校范围内");

        // Profiles link users to classes; a profile without a ClassId is never selected.
        var targetUserIds = operational.Profiles
            .Where(profile => profile.SchoolId == user.SchoolId
                && profile.ClassId is not null
                && targetClassIds.Contains(profile.ClassId))
            .Select(profile => profile.UserId)
            .ToHashSet(StringComparer.Ordinal);
        // Keeps only candidates whose archive state differs from the one requested. Example with
        // archived=true and ArchivedAt null: !(true) gives false, and false != true, so the user
        // is included. Users already archived keep their original timestamp.
        var targets = workflow.Users.Where(item =>
                item.Role == "candidate" && targetUserIds.Contains(item.Id) &&
                !(item.ArchivedAt is null) != archived)
            .ToArray();
        // On restore, both the timestamp and the archiving admin id are written as null.
        var archivedAt = archived ? NowIso() : null;
        // The class name is looked up across all classes and falls back to an empty string; a
        // grade label is the raw scope value.
        var scopeLabel = scopeType == "class"
            ? (workflow.Classes.FirstOrDefault(item => item.Id == scopeValue)?.Name ?? "")
            : scopeValue;

        // The repository call runs even when no targets match, so an audit entry with a count of 0
        // is still written.
        await repository.UpdateCandidateArchivesAsync(
            targets.Select(item => item.Id).ToArray(),
            archivedAt,
            archived ? user.Id : null,
            Audit(user, archived ? "批量归档考生账户" : "批量恢复考生账户", $"{scopeLabel} · {targets.Length} 个账户"),
            cancellationToken);
        // Sessions are deleted only when archiving, and only after the write, so the archived
        // candidates are logged out. Restoring leaves sessions untouched.
        if (archived && targets.Length > 0)
            await authenticationState.DeleteUsersSessionsAsync(targets.Select(item => item.Id));
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["archived"] = archived,
            ["count"] = targets.Length,
            ["scopeLabel"] = scopeLabel
        });
    }

    /// <summary>
    /// Only super admins may reset a password. profileId names a profile, and that profile's UserId
    /// must belong to a candidate account.
    /// </summary>
    public async Task<AdminEndpointResult> ResetPasswordAsync(
        string? sessionToken,
        string profileId,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null) return resolved.Error;
        var user = resolved.User!;
        if (Level(user) != "super") return Error(403, "只有超级管理员可以重置考生密码");

        var workflow = await workflowSnapshotLoader.LoadAsync(cancellationToken);
        var operational = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        var profile = operational.Profiles.FirstOrDefault(item => item.Id == profileId);
        // When no profile is found, the match is tried against a null UserId; the next check
        // returns 404 if either lookup found nothing.
        var target = workflow.Users.FirstOrDefault(item =>
            item.Id == profile?.UserId && item.Role == "candidate");
        if (profile is null || target is null) return Error(404, "考生账户不存在");
        if (target.ArchivedAt is not null)
            return Error(409, "归档账户需由校方恢复后才能重置密码");
        // Seven random bytes give 12 Base64 characters including padding. The padding is trimmed,
        // leaving 10 characters, so the password is 16 characters long with the prefix.
        var temporaryPassword = "Reset-" + Base64Url(RandomNumberGenerator.GetBytes(7));
        var name = profile.Data["name"]?.GetValue<string>() ?? "";
        // Only the hash is stored; the plain temporary password appears just once, in this
        // response.
        await repository.ResetCandidatePasswordAsync(
            target.Id,
            passwords.Hash(temporaryPassword),
            Audit(user, "重置考生密码", target.CandidateNumber + " · " + name),
            cancellationToken);
        // Existing sessions end after the new hash is saved, so the account must sign in again
        // with the temporary password.
        await authenticationState.DeleteUserSessionsAsync(target.Id);
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["candidateNumber"] = target.CandidateNumber,
            ["temporaryPassword"] = temporaryPassword
        });
    }

    /// <summary>
    /// Any admin level may call this. A non-super admin must have the profile in scope, be the
    /// instance's current assignee and match the current step's level. Approval moves through the
    /// steps one at a time; rejection ends the flow at once.
    /// </summary>
    public async Task<AdminEndpointResult> ReviewProfileAsync(
        string? sessionToken,
        string profileId,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null) return resolved.Error;
        var user = resolved.User!;

        var status = Text(body["status"]);
        if (status is not ("approved" or "rejected"))
            return Error(400, "审核状态无效");

        var workflow = await workflowSnapshotLoader.LoadAsync(cancellationToken);
        var operational = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        var profile = operational.Profiles.FirstOrDefault(item => item.Id == profileId);
        if (profile is null) return Error(404, "考生资料不存在");
        if (Level(user) != "super" && !InScope(user, profile))
            return Error(403, "该考生不在你的数据范围内");

        // Only the first pending profile_change instance for this profile is used.
        var instance = workflow.Instances.FirstOrDefault(item =>
            item.BusinessType == "profile_change" &&
            item.BusinessId == profile.Id &&
            item.Status == "pending");
        if (instance is null) return Error(409, "当前没有待处理的考生信息流程");

        var definition = workflow.Workflows.FirstOrDefault(item => item.Id == instance.WorkflowId);
        // The step is found by Position matching CurrentStep. The later comparison with
        // Steps.Count treats positions as running from 1 to Count.
        var step = definition?.Steps.FirstOrDefault(item => item.Position == instance.CurrentStep);
        if (definition is null || step is null)
            return Error(409, "考生信息审批流程状态异常");
        // Super admins skip both the assignee check and the level check, so they can act on any
        // step.
        if (Level(user) != "super" && (instance.AssigneeId != user.Id || step.AdminLevel != Level(user)))
            return Error(403, "该流程当前未分配给你，可由当前处理人转交");

        var note = Clean(Text(body["reviewNote"]), 300);
        // The action records the current assignee as its source. ToAssigneeId stays null unless
        // the flow moves on to another admin.
        var actionId = Uid("flow_action");
        var action = new AccountWorkflowAction(
            actionId,
            instance.Id,
            user.Id,
            status == "approved" ? "approve" : "reject",
            note,
            instance.AssigneeId,
            null,
            NowIso());
        var nextInstance = instance;
        // The deep clone keeps the snapshot's profile data unchanged; the clone is both saved and
        // returned.
        var nextProfile = profile.Data.DeepClone().AsObject();

        // There are three outcomes. For a three-step flow, approving at step 2 moves it to step 3
        // with a new assignee, approving at step 3 completes it, and rejecting at any step ends
        // it.
        if (status == "rejected")
        {
            nextInstance = instance with
            {
                Status = "rejected",
                CompletedAt = NowIso(),
                AssigneeId = null
            };
            nextProfile["status"] = "rejected";
            nextProfile["reviewNote"] = note;
            nextProfile["reviewedAt"] = NowIso();
            nextProfile["reviewerId"] = user.Id;
        }
        else if (instance.CurrentStep < definition.Steps.Count)
        {
            // If no step has the next position, or no admin qualifies for it, a 409 is returned
            // before anything is written.
            var nextStep = definition.Steps.FirstOrDefault(item => item.Position == instance.CurrentStep + 1);
            var nextAssignee = nextStep is null ? null : SelectAssignee(workflow, nextStep.AdminLevel, profile);
            if (nextAssignee is null)
                return Error(409, $"没有可承接“{nextStep?.Name ?? "下一审批步骤"}”的管理员");
            nextInstance = instance with
            {
                CurrentStep = instance.CurrentStep + 1,
                AssigneeId = nextAssignee.Id
            };
            action = action with { ToAssigneeId = nextAssignee.Id };
            // An intermediate approval leaves reviewedAt and reviewerId as they were, so any
            // earlier values in the profile data are what gets saved.
            nextProfile["status"] = "pending";
            nextProfile["reviewNote"] = note;
        }
        else
        {
            nextInstance = instance with
            {
                Status = "approved",
                CompletedAt = NowIso(),
                AssigneeId = null
            };
            nextProfile["status"] = "approved";
            nextProfile["reviewNote"] = note;
            nextProfile["reviewedAt"] = NowIso();
            nextProfile["reviewerId"] = user.Id;
        }
        // Reading the fields back from nextProfile lets all three branches share one save call.
        var profileStatus = nextProfile["status"]?.GetValue<string>() ?? "pending";
        var reviewedAt = nextProfile["reviewedAt"]?.GetValue<string>();
        var reviewerId = nextProfile["reviewerId"]?.GetValue<string>();
        var candidateName = nextProfile["name"]?.GetValue<string>() ?? "";
        await repository.ProcessProfileWorkflowAsync(
            nextInstance,
            action,
            profile.Id,
            profileStatus,
            note,
            reviewedAt,
            reviewerId,
            Audit(user, status == "approved" ? "处理考生信息流程" : "退回考生信息", candidateName + "：" + (note.Length == 0 ? "无备注" : note)),
            cancellationToken);
        // The workflow JSON combines the snapshot loaded before the change with the new instance
        // and action.
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["profile"] = nextProfile,
            ["workflow"] = WorkflowJson(workflow, nextInstance, action)
        });
    }

    /// <summary>
    /// Picks the least-loaded eligible admin. Ties are broken in order by fewest pending instances,
    /// then fewest past hand-offs received, then earliest CreatedAt, then Id. Example: if A has 2
    /// pending and B has 1, B is chosen. The counts come from the snapshot loaded before this
    /// review, so the instance being reviewed still counts toward its current assignee.
    /// </summary>
    private static AdminUser? SelectAssignee(
        AdminAccountBatchSnapshot snapshot,
        string level,
        OperationalProfile profile)
    {
        var pending = snapshot.Instances.Where(item => item.Status == "pending" && item.AssigneeId is not null)
            .GroupBy(item => item.AssigneeId!, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        var assigned = snapshot.Actions.Where(item => item.ToAssigneeId is not null)
            .GroupBy(item => item.ToAssigneeId!, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        // An unknown level matches no one, which leads to null and a 409. School scope needs the
        // profile's SchoolId, and class scope needs both its SchoolId and its ClassId.
        return snapshot.Users.Where(item => item.Role == "admin" && item.Active && item.AdminLevel == level && level switch
        {
            "super" => true,
            "school" => profile.SchoolId is not null && item.SchoolId == profile.SchoolId,
            "class" => profile.SchoolId is not null && profile.ClassId is not null && item.SchoolId == profile.SchoolId && item.ClassId == profile.ClassId,
            _ => false
        }).OrderBy(item => pending.GetValueOrDefault(item.Id))
            .ThenBy(item => assigned.GetValueOrDefault(item.Id))
            .ThenBy(item => item.CreatedAt, StringComparer.Ordinal)
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// The new action is appended because the snapshot was loaded before it existed. A missing
    /// definition gives a default name and an empty step list.
    /// </summary>
    private static JsonObject WorkflowJson(
        AdminAccountBatchSnapshot snapshot,
        AccountWorkflowInstance instance,
        AccountWorkflowAction action)
    {
        var definition = snapshot.Workflows.FirstOrDefault(item => item.Id == instance.WorkflowId);
        // The assignee is null when no user's Id matches the instance's AssigneeId, for example
        // after completion has cleared it.
        var assignee = snapshot.Users.FirstOrDefault(item => item.Id == instance.AssigneeId);
        var actions = snapshot.Actions.Where(item => item.InstanceId == instance.Id).Append(action)
            .Select(item => ActionJson(snapshot, item)).ToArray();
        return new JsonObject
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
            ["workflowName"] = definition?.Name ?? "未命名流程",
            ["steps"] = new JsonArray((definition?.Steps ?? [])
                .Select(StepJson).ToArray()),
            ["currentStepDetail"] = definition?.Steps
                .FirstOrDefault(item => item.Position == instance.CurrentStep) is { } step
                    ? StepJson(step) : null,
            ["assignee"] = assignee is null ? null : SafeUser(assignee),
            ["actions"] = new JsonArray(actions)
        };
    }

    /// <summary>
    /// A missing token, an unknown session, or a user who is missing, inactive or archived all give
    /// the same 401; a signed-in non-admin gets 403.
    /// </summary>
    private async Task<ResolvedAdmin> ResolveAsync(string? token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(token)) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        var userId = await authenticationState.GetSessionUserIdAsync(token);
        if (userId is null) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        var user = await authenticationRepository.FindUserByIdAsync(userId, cancellationToken);
        if (user is null || !user.Active || user.ArchivedAt is not null)
            return ResolvedAdmin.Failed(Error(401, "请先登录"));
        return user.Role == "admin" ? new ResolvedAdmin(user, null) : ResolvedAdmin.Failed(Error(403, "当前账号无权执行此操作"));
    }
    /// <summary>
    /// Exactly one of User or Error is set: Failed fills only Error, and the success path fills
    /// only User.
    /// </summary>
    private sealed record ResolvedAdmin(AuthenticationUser? User, AdminEndpointResult? Error)
    {
        public static ResolvedAdmin Failed(AdminEndpointResult error) => new(null, error);
    }

    /// <summary>
    /// Any level other than super or school falls through to a class comparison, which fails when
    /// the admin has no ClassId.
    /// </summary>
    private static bool InScope(AuthenticationUser user, OperationalProfile profile) => Level(user) switch
    {
        "super" => true,
        "school" => user.SchoolId is not null && profile.SchoolId == user.SchoolId,
        _ => user.ClassId is not null && profile.ClassId == user.ClassId
    };
    /// <summary>
    /// Follows JavaScript truthiness. Null is false; objects and arrays are true; booleans keep
    /// their value; strings are true when not empty, so "false" is true; numbers are false only for
    /// 0 or NaN; other value types are true.
    /// </summary>
    private static bool JsBoolean(JsonNode? node)
    {
        if (node is null) return false;
        if (node is not JsonValue value) return true;
        if (value.TryGetValue<bool>(out var boolValue)) return boolValue;
        if (value.TryGetValue<string>(out var text)) return text.Length > 0;
        return !value.TryGetValue<double>(out var number) || (number != 0 && !double.IsNaN(number));
    }
    /// <summary>
    /// String values are returned without quotes; numbers and any other nodes use their JSON text.
    /// </summary>
    private static string Text(JsonNode? node) => node is null ? "" : node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node.ToString();
    /// <summary>
    /// Example: "  abcd " with a maximum of 2 is trimmed to "abcd" and cut to "ab".
    /// </summary>
    private static string Clean(string value, int maximum) { var cleaned = value.Trim(); return cleaned[..Math.Min(cleaned.Length, maximum)]; }
    /// <summary>
    /// A null AdminLevel means super, here and in SafeUser.
    /// </summary>
    private static string Level(AuthenticationUser user) => user.AdminLevel ?? "super";
    /// <summary>
    /// Formats UTC with milliseconds and a Z suffix, for example 2024-01-02T03:04:05.678Z.
    /// </summary>
    private static string NowIso() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Produces the prefix, the current milliseconds in base 36, and 8 lowercase hex characters
    /// from 4 random bytes.
    /// </summary>
    private static string Uid(string prefix) => $"{prefix}_{ToBase36(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())}_{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4))}";
    /// <summary>
    /// Fills the buffer from its end, one remainder digit at a time; for example, 36 becomes "10".
    /// Sixteen slots cover the 13 digits of the largest long.
    /// </summary>
    private static string ToBase36(long value) { Span<char> digits = stackalloc char[16]; var index = digits.Length; do { digits[--index] = "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(value % 36)]; value /= 36; } while (value > 0); return new string(digits[index..]); }
    private static AdminAuditEntry Audit(AuthenticationUser user, string action, string detail) => new(Uid("log"), user.Id, action, detail, NowIso());
    private static JsonObject StepJson(AccountWorkflowStep item) => new()
    {
        ["id"] = item.Id, ["name"] = item.Name, ["adminLevel"] = item.AdminLevel,
        ["position"] = item.Position
    };
    /// <summary>
    /// Display names come from the snapshot. An actor with no matching user shows as "系统", and
    /// unmatched assignees show as empty strings.
    /// </summary>
    private static JsonObject ActionJson(AdminAccountBatchSnapshot snapshot, AccountWorkflowAction item) => new()
    {
        ["id"] = item.Id, ["instanceId"] = item.InstanceId,
        ["actorId"] = item.ActorId, ["action"] = item.Action, ["note"] = item.Note,
        ["fromAssigneeId"] = item.FromAssigneeId, ["toAssigneeId"] = item.ToAssigneeId,
        ["createdAt"] = item.CreatedAt,
        ["actorName"] = snapshot.Users.FirstOrDefault(user => user.Id == item.ActorId)?.DisplayName ?? "系统",
        ["fromAssigneeName"] = snapshot.Users.FirstOrDefault(user => user.Id == item.FromAssigneeId)?.DisplayName ?? "",
        ["toAssigneeName"] = snapshot.Users.FirstOrDefault(user => user.Id == item.ToAssigneeId)?.DisplayName ?? ""
    };
    /// <summary>
    /// adminLevel is filled only for admins and defaults to super, as in Level; archive state is
    /// exposed only as a boolean.
    /// </summary>
    private static JsonObject SafeUser(AdminUser item) => new()
    { ["id"] = item.Id, ["username"] = item.Username, ["role"] = item.Role, ["adminLevel"] = item.Role == "admin" ? item.AdminLevel ?? "super" : null, ["schoolId"] = item.SchoolId, ["classId"] = item.ClassId, ["displayName"] = item.DisplayName, ["candidateNumber"] = item.CandidateNumber, ["mustChangePassword"] = item.MustChangePassword, ["totpEnabled"] = item.TotpEnabled, ["archived"] = item.ArchivedAt is not null };
    private static AdminEndpointResult Success(JsonObject body) => new(200, body);
    private static AdminEndpointResult Error(int status, string message) => new(status, new JsonObject { ["ok"] = false, ["message"] = message });
}
