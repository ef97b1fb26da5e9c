/*
 * Handles the administrative endpoints for admissions. It returns a combined view of admission
 * records, schools, school accounts and exams, saves candidate qualifications, manages accounts
 * for admission schools, and stores each exam's preference-filling settings. Each public method
 * first resolves the caller from the session token, passing a message specific to the action, and
 * returns that error unchanged if there is one. Most methods then load one data snapshot, validate
 * the request body against it, and write through `repository` with an audit entry before returning
 * JSON. Disabling an account or resetting its password removes that user's sessions after the
 * repository write.
 */
namespace Brilelin.Infrastructure.Administration;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

using Brilelin.Application.Administration;
using Brilelin.Application.Public;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Candidate;
using Brilelin.Infrastructure.Security;

internal sealed partial class AdminAdmissionService(
    IAuthenticationStateStore authenticationState,
    AuthenticationRepository authenticationRepository,
    PasswordCompatibilityService passwords,
    CandidateAdmissionRepository admissionRepository,
    AdminOperationalSnapshotLoader operationalLoader,
    AdminAccountBatchSnapshotLoader directoryLoader,
    AdminWorkflowResultSnapshotLoader resultLoader,
    AdminAdmissionRepository repository,
    DocumentVerificationCodeService documentCodes,
    IPublicQueryService publicQueries) : IAdminAdmissionService
{
    /// <summary>
    /// MIME type of an OpenXML spreadsheet (.xlsx) workbook.
    /// </summary>
    private const string WorkbookContentType =
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    /// <summary>
    /// Builds every section of the response from one `LoadAsync` snapshot, so the settings, plans,
    /// placements and school lists all describe the same moment.
    /// </summary>
    public async Task<AdminEndpointResult> GetAsync(
        string? sessionToken,
        CancellationToken cancellationToken)
    {
        var current = await ResolveAsync(
            sessionToken,
            "只有超级管理员可以查看志愿与录取数据",
            cancellationToken);
        if (current.Error is not null) return current.Error;

        var data = await LoadAsync(cancellationToken);
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["settings"] = new JsonArray([.. Records(data, "setting")
                .Select(item =>
                {
                    var json = RecordJson(item);
                    // The exam node is deep-cloned because a System.Text.Json node can have only
                    // one parent. Attaching the node that already belongs to the exam's `Data`
                    // would throw.
                    json["exam"] = data.Operational.Exams
                        .FirstOrDefault(exam => exam.Id == item.ExamId)?.Data.DeepClone();
                    return json;
                })]),
            ["plans"] = new JsonArray([.. Records(data, "plan")
                .Select(item =>
                {
                    var json = RecordJson(item);
                    // An unknown or missing school gives an empty name rather than null, so
                    // clients always get a string.
                    json["schoolName"] = School(data, item.SchoolId)?.Name ?? string.Empty;
                    json["examName"] = data.Operational.Exams
                        .FirstOrDefault(exam => exam.Id == item.ExamId)?.Data["name"]?
                        .GetValue<string>() ?? string.Empty;
                    json["remainingCategories"] = RemainingPlanQuota(data, item);
                    json["progress"] = PlanProgress(data, item);
                    return json;
                })]),
            ["preferences"] = new JsonArray([.. Records(data, "preference")
                .Select(item => PreferenceJson(data, item))]),
            ["preferenceRows"] = new JsonArray([.. PreferenceSnapshotRows(data)]),
            ["placements"] = new JsonArray([.. Records(data, "placement")
                .Select(item => PlacementJson(data, item))]),
            ["reportingRequests"] = new JsonArray([.. Records(data, "notification")
                .Where(item => item.UserId is null &&
                    Text(item.Payload["type"]) == "admission_reporting")
                .Select(item =>
                {
                    // Reporting requests are notification records that have no `UserId` and whose
                    // payload `type` is `admission_reporting`.
                    var json = RecordJson(item);
                    json["schoolName"] = School(data, item.SchoolId)?.Name ?? string.Empty;
                    json["examName"] = data.Operational.Exams
                        .FirstOrDefault(exam => exam.Id == item.ExamId)?.Data["name"]?
                        .GetValue<string>() ?? string.Empty;
                    // When the exam has no plan for that school, `EmptyPlan` is used for the same
                    // exam and school, so progress is still computed rather than omitted.
                    var plan = Records(data, "plan", item.ExamId)
                        .FirstOrDefault(plan => plan.SchoolId == item.SchoolId) ??
                        EmptyPlan(item.ExamId, item.SchoolId);
                    json["progress"] = PlanProgress(data, plan);
                    return json;
                })]),
            ["schoolAccounts"] = new JsonArray([.. data.Directory.Users
                .Where(item => item.Role == "admission_school")
                .Select(item =>
                {
                    // Starts from `SafeUser` and adds only the status, creation time, school name
                    // and school code.
                    var json = SafeUser(item);
                    json["active"] = item.Active;
                    json["createdAt"] = item.CreatedAt;
                    json["schoolName"] = School(data, item.SchoolId)?.Name ?? string.Empty;
                    json["schoolCode"] = School(data, item.SchoolId)?.Code ?? string.Empty;
                    return json;
                })]),
            ["schools"] = new JsonArray([.. data.Directory.Schools.Where(item => item.Active)
                .Select((System.Func<AdminSchool, JsonObject>)SchoolJson)]),
            ["admissionSchools"] = new JsonArray([.. data.Directory.Schools
                .Where(item => item.Active && item.IsAdmissionSchool)
                .Select((System.Func<AdminSchool, JsonObject>)SchoolJson)]),
            ["sourceSchools"] = new JsonArray([.. data.Directory.Schools
                .Where(item => item.Active && item.IsSourceSchool)
                .Select((System.Func<AdminSchool, JsonObject>)SchoolJson)]),
            ["exams"] = new JsonArray([.. data.Operational.Exams
                .Where(item => item.Data["archivedAt"] is null)
                .Select(item => (JsonNode?)item.Data.DeepClone())]),
        });
    }

    /// <summary>
    /// Serves a school user. It lists every enabled setting whose exam still exists and adds the
    /// caller's school's qualification status for that exam.
    /// </summary>
    public async Task<AdminEndpointResult> GetQualificationsAsync(
        string? sessionToken,
        CancellationToken cancellationToken)
    {
        var context = await ResolveSchoolAsync(sessionToken, cancellationToken);
        if (context.Error is not null) return context.Error;

        var data = await LoadAsync(cancellationToken);
        var school = School(data, context.User.SchoolId);
        // The caller's school must exist, be active and be marked as a source school; otherwise
        // the request gets a 403.
        if (school is null || !school.Active || !school.IsSourceSchool)
            return Error(403, "当前学校未设置为生源学校");

        // Only settings whose payload `enabled` field is true are listed.
        var exams = Records(data, "setting")
            .Where(item => Boolean(item.Payload["enabled"]))
            .Select(setting =>
            {
                var exam = data.Operational.Exams
                    .FirstOrDefault(item => item.Id == setting.ExamId);
                // Settings whose exam is not in the operational snapshot yield null. The `Where`
                // that follows removes them before the `Cast`.
                if (exam is null) return null;
                var json = RecordJson(setting);
                // `PublicExam` shapes the exam for this view instead of deep-cloning the raw
                // `Data` as `GetAsync` does.
                json["exam"] = PublicExam(exam);
                json["qualificationStatus"] = QualificationStatus(
                    data,
                    setting.ExamId,
                    school.Id);
                return json;
            })
            .Where(item => item is not null)
            .Cast<JsonNode>()
            .ToArray();
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["school"] = SchoolJson(school),
            ["exams"] = new JsonArray(exams),
        });
    }

    /// <summary>
    /// A single-user save reuses the batch path with a one-element array. The two entry points
    /// differ only in the final flag passed to `SaveQualificationsCoreAsync`.
    /// </summary>
    public Task<AdminEndpointResult> SaveQualificationAsync(
        string? sessionToken,
        string examId,
        string userId,
        JsonObject body,
        CancellationToken cancellationToken)
        => SaveQualificationsCoreAsync(
            sessionToken,
            examId,
            [userId],
            body,
            false,
            cancellationToken);

    public async Task<AdminEndpointResult> SaveQualificationsAsync(
        string? sessionToken,
        string examId,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        // A missing or non-array `userIds` is treated as empty. Entries whose text is empty are
        // dropped and duplicates are removed with ordinal comparison, so `["a","a","b"]` becomes
        // `["a","b"]`.
        var array = body["userIds"] as JsonArray ?? [];
        var userIds = array.Select(Text)
            .Where(item => item.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // An empty selection is rejected with 400 before `SaveQualificationsCoreAsync` is called.
        if (userIds.Length == 0)
            return Error(400, "请至少选择一名考生");
        return await SaveQualificationsCoreAsync(
            sessionToken,
            examId,
            userIds,
            body,
            true,
            cancellationToken);
    }

    public async Task<AdminEndpointResult> CreateAccountAsync(
        string? sessionToken,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var current = await ResolveAsync(
            sessionToken,
            "只有超级管理员可以创建招生学校账号",
            cancellationToken);
        if (current.Error is not null) return current.Error;
        var admin = current.User;
        var data = await LoadAsync(cancellationToken);
        // The requested school id is cleaned to at most 64 characters before comparison. It must
        // match an active school flagged as an admission school.
        var school = data.Directory.Schools.FirstOrDefault(item =>
            item.Id == Clean(Text(body["schoolId"]), 64) &&
            item.Active && item.IsAdmissionSchool);
        var username = Clean(Text(body["username"]), 80);
        var password = Text(body["password"]);
        // One 400 response covers a missing school, an empty username and a password shorter than
        // 8 characters. The password is not cleaned, so leading and trailing spaces count toward
        // its length.
        if (school is null || username.Length == 0 || password.Length < 8)
            return Error(400, "请选择学校，并填写登录账号和至少 8 位密码");
        // Uniqueness is checked case-insensitively against every user in the loaded directory,
        // whatever the role, so `Admin` collides with `admin`.
        if (data.Directory.Users.Any(item =>
                item.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
            return Error(409, "登录账号已存在");
        var now = NowIso();
        // When the cleaned display name is empty, the school name plus a fixed suffix is used
        // instead.
        var account = new AdminUser(
            Id: Uid("usr"),
            Username: username,
            Role: "admission_school",
            ClassId: null,
            SchoolId: school.Id,
            AdminLevel: null,
            DisplayName: Clean(Text(body["displayName"]), 80) is { Length: > 0 } displayName
                ? displayName : school.Name + "招生办",
            CandidateNumber: null,
            Active: true,
            MustChangePassword: false,
            TotpEnabled: false,
            ArchivedAt: null,
            CreatedAt: now);
        // Only the hash from `passwords.Hash` is passed to the repository. The audit detail joins
        // the school name and the username.
        await repository.CreateAccountAsync(
            account,
            passwords.Hash(password),
            Audit(admin, "创建招生学校账号", school.Name + " · " + username),
            cancellationToken);
        return Created(new JsonObject
        {
            ["ok"] = true,
            ["account"] = SafeUser(account),
        });
    }

    /// <summary>
    /// Only users whose role is `admission_school` can be targeted. Any other id, including a valid
    /// user of another role, gets a 404.
    /// </summary>
    public async Task<AdminEndpointResult> UpdateAccountAsync(
        string? sessionToken,
        string accountId,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var current = await ResolveAsync(
            sessionToken,
            "只有超级管理员可以维护招生学校账号",
            cancellationToken);
        if (current.Error is not null) return current.Error;
        var admin = current.User;
        var snapshot = await directoryLoader.LoadAsync(cancellationToken);
        var target = snapshot.Users.FirstOrDefault(item =>
            item.Id == accountId && item.Role == "admission_school");
        if (target is null)
            return Error(404, "招生学校账号不存在");
        // Without an `active` key the current state is kept. With the key present, `Boolean`
        // decides the new state.
        var active = body.ContainsKey("active")
            ? Boolean(body["active"])
            : target.Active;
        var displayName = Clean(Text(body["displayName"]), 80);
        // A blank display name after cleaning keeps the existing one.
        if (displayName.Length == 0) displayName = target.DisplayName;
        // Passes null where `ResetAccountPasswordAsync` passes a new password hash. The audit
        // action text depends on whether the account ends up active.
        await repository.UpdateAccountAsync(
            target.Id,
            displayName,
            active,
            null,
            Audit(admin, active ? "启用招生学校账号" : "停用招生学校账号",
                displayName + " · " + target.Username),
            cancellationToken);
        // Sessions are deleted only when the account ends up inactive, after the repository
        // update, so a disabled account's open sessions end.
        if (!active)
            await authenticationState.DeleteUserSessionsAsync(target.Id);
        // The response is built from the loaded record with the two changed fields applied,
        // without reloading from storage.
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["account"] = SafeUser(target with { Active = active, DisplayName = displayName }),
        });
    }

    public async Task<AdminEndpointResult> ResetAccountPasswordAsync(
        string? sessionToken,
        string accountId,
        CancellationToken cancellationToken)
    {
        var current = await ResolveAsync(
            sessionToken,
            "只有超级管理员可以重置招生学校账号密码",
            cancellationToken);
        if (current.Error is not null) return current.Error;
        var admin = current.User;
        var snapshot = await directoryLoader.LoadAsync(cancellationToken);
        var target = snapshot.Users.FirstOrDefault(item =>
            item.Id == accountId && item.Role == "admission_school");
        if (target is null)
            return Error(404, "招生学校账号不存在");
        // The temporary password is the `Reset-` prefix followed by `Base64Url` of 7 bytes from
        // the cryptographic random generator.
        var temporaryPassword = "Reset-" + Base64Url(
            RandomNumberGenerator.GetBytes(7));
        // A reset also sets the account active, so resetting a disabled account re-enables it.
        // Only the hash is stored; the plaintext goes back once in the response.
        await repository.UpdateAccountAsync(
            target.Id,
            target.DisplayName,
            true,
            passwords.Hash(temporaryPassword),
            Audit(admin, "重置招生学校账号密码", target.DisplayName + " · " + target.Username),
            cancellationToken);
        // Unlike in `UpdateAccountAsync`, sessions are removed on every reset, so logins made with
        // the old password end.
        await authenticationState.DeleteUserSessionsAsync(target.Id);
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["username"] = target.Username,
            ["temporaryPassword"] = temporaryPassword,
        });
    }

    /// <summary>
    /// Creates or updates the single setting record for an exam. Existing payload keys that this
    /// method does not set are preserved.
    /// </summary>
    public async Task<AdminEndpointResult> SaveSettingAsync(
        string? sessionToken,
        string examId,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var current = await ResolveAsync(
            sessionToken,
            "只有超级管理员可以设置志愿填报",
            cancellationToken);
        if (current.Error is not null) return current.Error;
        var admin = current.User;
        var data = await LoadAsync(cancellationToken);
        var exam = data.Operational.Exams.FirstOrDefault(item =>
            item.Id == examId && item.Data["archivedAt"] is null);
        // Both unknown and archived exams return 404.
        if (exam is null) return Error(404, "考试不存在或已经归档");
        var now = NowIso();
        // Only the first setting record for the exam is used and updated.
        var existing = Records(data, "setting", examId).FirstOrDefault();
        var requestedStatus = Text(body["status"]);
        var allowed = new HashSet<string>(new[] { "draft", "filling", "closed" }, StringComparer.Ordinal);
        // A stored status outside draft, filling and closed is kept whatever the request says.
        // Otherwise an allowed requested status wins, then the stored status, then draft. For
        // example, stored filling with requested bogus stays filling, and no record with an empty
        // request gives draft.
        var status = existing is not null && !allowed.Contains(existing.Status)
            ? existing.Status
            : allowed.Contains(requestedStatus) ? requestedStatus : existing?.Status ?? "draft";
        // Cloning keeps the loaded snapshot unchanged and starts from the stored payload, so keys
        // this method does not write survive.
        var payload = existing?.Payload.DeepClone().AsObject() ?? [];
        // `enabled` is true only when the body holds a JSON boolean true. A missing value or the
        // string "true" gives false.
        payload["enabled"] = body["enabled"] is JsonValue enabled &&
            enabled.TryGetValue<bool>(out var enabledValue) && enabledValue;
        payload["preferenceStart"] = Clean(Text(body["preferenceStart"]), 35);
        payload["preferenceEnd"] = Clean(Text(body["preferenceEnd"]), 35);
        // The fallback passed to `Integer` is 5, then the value is clamped to 1–20, so 0 becomes 1
        // and 30 becomes 20. `maxSubmissions` works the same way with fallback 3 and range 1–50.
        payload["maxChoices"] = Math.Clamp(Integer(body["maxChoices"], 5), 1, 20);
        payload["maxSubmissions"] = Math.Clamp(
            Integer(body["maxSubmissions"], 3), 1, 50);
        // `round` falls back to the stored round, then to 1, and never goes below 1.
        payload["round"] = Math.Max(1, Integer(body["round"], Integer(existing?.Payload["round"], 1)));
        // Unlike `enabled`, `autoPublish` defaults to true. Only a JSON boolean false turns it
        // off; a missing or non-boolean value leaves it on.
        payload["autoPublish"] = body["autoPublish"] is not JsonValue publish ||
            !publish.TryGetValue<bool>(out var autoValue) || autoValue;
        // An empty progress text is replaced with a fixed default message.
        payload["progress"] = Clean(Text(body["progress"]), 200) is { Length: > 0 } progress
            ? progress : "等待志愿填报开始";
        // The window is checked only when both dates parse. An end equal to the start is rejected
        // as well.
        if (TryDate(Text(payload["preferenceStart"]), out var start) &&
            TryDate(Text(payload["preferenceEnd"]), out var end) && start >= end)
            return Error(400, "志愿填报结束时间必须晚于开始时间");
        // An existing record keeps its id, user and creation time. A new one gets a fresh uid with
        // the calling admin as its user, and both cases take `now` as the last timestamp.
        var record = new CandidateAdmissionRecord(
            existing?.Id ?? Uid("admission_setting"),
            "setting",
            examId,
            existing?.UserId ?? admin.Id,
            null,
            status,
            payload,
            existing?.CreatedAt ?? now,
            now);
        // The record and an audit entry naming the exam and the final status are written in one
        // repository call.
        await repository.SaveRecordsAsync(
            [record],
            Audit(admin, "设置志愿填报", Text(exam.Data["name"]) + " · " + status),
            cancellationToken);
        return Success(new JsonObject { ["ok"] = true, ["setting"] = RecordJson(record) });
    }
}
