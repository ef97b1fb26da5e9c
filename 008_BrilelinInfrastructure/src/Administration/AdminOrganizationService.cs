/*
 * Handles authenticated admin requests that create and maintain schools, classes and admin
 * accounts, reset admin passwords and switch self-registration on or off, returning a status code
 * and JSON body for each. Every public method runs in the same order: resolve the session to an
 * active admin, check the caller's level, load one read snapshot, validate the JSON body against
 * it, write through the repository with an audit entry, then build the response. Loosely typed
 * JSON fields are read with JavaScript-like truthiness helpers, so strings, numbers and booleans
 * all yield usable values. A missing or JSON-null field on an update keeps the stored value.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminOrganizationService : IAdminOrganizationService
{
    /// <summary>
    /// Maps session tokens to user ids, and drops every session of an admin who is deactivated or
    /// gets a new password.
    /// </summary>
    private readonly IAuthenticationStateStore authenticationState;
    private readonly AuthenticationRepository authenticationRepository;
    private readonly PasswordCompatibilityService passwords;
    /// <summary>
    /// Gives the school, class and user lists that all duplicate and scope checks run against; each
    /// request loads it once, before any write.
    /// </summary>
    private readonly AdminReadSnapshotLoader snapshotLoader;
    /// <summary>
    /// Every write goes through this repository, along with the audit entry built by Audit.
    /// </summary>
    private readonly AdminWriteRepository repository;

    public AdminOrganizationService(
        IAuthenticationStateStore authenticationState,
        AuthenticationRepository authenticationRepository,
        PasswordCompatibilityService passwords,
        AdminReadSnapshotLoader snapshotLoader,
        AdminWriteRepository repository)
    {
        this.authenticationState = authenticationState;
        this.authenticationRepository = authenticationRepository;
        this.passwords = passwords;
        this.snapshotLoader = snapshotLoader;
        this.repository = repository;
    }

    /// <summary>
    /// Only an admin whose level resolves to super may create a school. The code is trimmed, cut to
    /// 40 characters and upper-cased before the pattern check, so "ab-1" is stored as "AB-1".
    /// </summary>
    public async Task<AdminEndpointResult> CreateSchoolAsync(
        string? sessionToken,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null)
        {
            return resolved.Error;
        }

        var user = resolved.User!;
        if (Level(user) != "super")
        {
            return Error(403, "只有超级管理员可以创建学校");
        }

        var name = Clean(Text(body["name"]), 100);
        var code = Clean(Text(body["code"]), 40).ToUpperInvariant();
        var address = Clean(Text(body["address"]), 200);
        // The two role flags default to true and turn off only on a literal JSON false, so a
        // missing field, null, 0 or "false" all leave the flag set.
        var isSourceSchool = !ExactlyFalse(body["isSourceSchool"]);
        var isAdmissionSchool = !ExactlyFalse(body["isAdmissionSchool"]);
        if (name.Length is 0 || code.Length is 0)
        {
            return Error(400, "学校名称和学校代码不能为空");
        }

        if (!isSourceSchool && !isAdmissionSchool)
        {
            return Error(400, "学校至少应设置为生源校或招生校");
        }

        if (!SchoolCodePattern().IsMatch(code))
        {
            return Error(400, "学校代码只能包含字母、数字、下划线和连字符");
        }

        var snapshot = await this.snapshotLoader.LoadAsync(cancellationToken);
        // Code and name must each be unique among all schools in the snapshot, ignoring case, so
        // "Ab" clashes with an existing "AB".
        if (snapshot.Schools.Any(item =>
                string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase)))
        {
            return Error(409, "学校代码已存在");
        }

        if (snapshot.Schools.Any(item =>
                string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            return Error(409, "学校名称已存在");
        }

        var school = new AdminSchool(
            Id: Uid("school"),
            Name: name,
            Code: code,
            Address: address,
            IsSourceSchool: isSourceSchool,
            IsAdmissionSchool: isAdmissionSchool,
            Active: !ExactlyFalse(body["active"]));
        await this.repository.SaveSchoolAsync(
            school,
            isNew: true,
            Audit(user, "创建学校", $"{name} · {code}"),
            cancellationToken);
        // Creation answers 201 with the stored school, including its generated id.
        return Result(201, new JsonObject
        {
            ["ok"] = true,
            ["school"] = SchoolJson(school),
        });
    }

    /// <summary>
    /// Fields that are missing or JSON null keep the stored value, and the same emptiness,
    /// role-flag and code rules as creation are checked again on the merged result.
    /// </summary>
    public async Task<AdminEndpointResult> UpdateSchoolAsync(
        string? sessionToken,
        string schoolId,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null)
        {
            return resolved.Error;
        }

        var user = resolved.User!;
        if (Level(user) != "super")
        {
            return Error(403, "只有超级管理员可以维护学校");
        }

        var snapshot = await this.snapshotLoader.LoadAsync(cancellationToken);
        var existing = snapshot.Schools.FirstOrDefault(item => item.Id == schoolId);
        if (existing is null)
        {
            return Error(404, "学校不存在");
        }

        var name = Clean(NullishText(body, "name", existing.Name), 100);
        var code = Clean(NullishText(body, "code", existing.Code), 40).ToUpperInvariant();
        var address = Clean(NullishText(body, "address", existing.Address), 200);
        var isSourceSchool = NullishBoolean(body, "isSourceSchool", existing.IsSourceSchool);
        var isAdmissionSchool = NullishBoolean(body, "isAdmissionSchool", existing.IsAdmissionSchool);
        var active = NullishBoolean(body, "active", existing.Active);
        if (name.Length is 0 || code.Length is 0)
        {
            return Error(400, "学校名称和学校代码不能为空");
        }

        if (!isSourceSchool && !isAdmissionSchool)
        {
            return Error(400, "学校至少应设置为生源校或招生校");
        }

        if (!SchoolCodePattern().IsMatch(code))
        {
            return Error(400, "学校代码只能包含字母、数字、下划线和连字符");
        }

        // The school being edited is left out of the clash checks, so saving it with its own code
        // or name unchanged is accepted.
        if (snapshot.Schools.Any(item =>
                item.Id != existing.Id &&
                string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase)))
        {
            return Error(409, "学校代码已存在");
        }

        if (snapshot.Schools.Any(item =>
                item.Id != existing.Id &&
                string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            return Error(409, "学校名称已存在");
        }

        var school = existing with
        {
            Name = name,
            Code = code,
            Address = address,
            IsSourceSchool = isSourceSchool,
            IsAdmissionSchool = isAdmissionSchool,
            Active = active,
        };
        await this.repository.SaveSchoolAsync(
            school,
            isNew: false,
            Audit(user, "维护学校", $"{name} · {code} · {(active ? "启用" : "停用")}"),
            cancellationToken);
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["school"] = SchoolJson(school),
        });
    }

    /// <summary>
    /// Only a school-level admin may add a class, and only to their own school, and that school
    /// must be active and marked as a source school in the snapshot.
    /// </summary>
    public async Task<AdminEndpointResult> CreateClassAsync(
        string? sessionToken,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null)
        {
            return resolved.Error;
        }

        var user = resolved.User!;
        if (Level(user) != "school")
        {
            return Error(403, "只有校级管理员可以新增本校班级");
        }

        var snapshot = await this.snapshotLoader.LoadAsync(cancellationToken);
        if (!snapshot.Schools.Any(item =>
                item.Id == user.SchoolId && item.Active && item.IsSourceSchool))
        {
            return Error(409, "当前学校未设置为已启用的生源校");
        }

        var name = Clean(Text(body["name"]), 100);
        var grade = Clean(Text(body["grade"]), 60);
        if (name.Length is 0 || grade.Length is 0)
        {
            return Error(400, "年级和班级名称不能为空");
        }

        // Unlike school names, class names are compared exactly and only within the caller's
        // school, so "Class 1" and "class 1" can both exist.
        if (snapshot.Classes.Any(item => item.SchoolId == user.SchoolId && item.Name == name))
        {
            return Error(409, "本校已存在同名班级");
        }

        var schoolClass = new AdminClass(
            Id: Uid("class"),
            SchoolId: user.SchoolId!,
            Name: name,
            Grade: grade,
            Active: !ExactlyFalse(body["active"]));
        await this.repository.SaveClassAsync(
            schoolClass,
            isNew: true,
            Audit(user, "新增本校班级", $"{grade} · {name}"),
            cancellationToken);
        return Result(201, new JsonObject
        {
            ["ok"] = true,
            ["schoolClass"] = ClassJson(schoolClass),
        });
    }

    /// <summary>
    /// The class is looked up within the caller's school, so an id from another school gives 404
    /// instead of revealing that it exists.
    /// </summary>
    public async Task<AdminEndpointResult> UpdateClassAsync(
        string? sessionToken,
        string classId,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null)
        {
            return resolved.Error;
        }

        var user = resolved.User!;
        if (Level(user) != "school")
        {
            return Error(403, "只有校级管理员可以维护本校班级");
        }

        var snapshot = await this.snapshotLoader.LoadAsync(cancellationToken);
        var existing = snapshot.Classes.FirstOrDefault(item =>
            item.Id == classId && item.SchoolId == user.SchoolId);
        if (existing is null)
        {
            return Error(404, "班级不存在");
        }

        var name = Clean(NullishText(body, "name", existing.Name), 100);
        var grade = Clean(NullishText(body, "grade", existing.Grade), 60);
        if (name.Length is 0 || grade.Length is 0)
        {
            return Error(400, "年级和班级名称不能为空");
        }

        if (snapshot.Classes.Any(item =>
                item.Id != existing.Id &&
                item.SchoolId == user.SchoolId &&
                item.Name == name))
        {
            return Error(409, "本校已存在同名班级");
        }

        var schoolClass = existing with
        {
            Name = name,
            Grade = grade,
            Active = NullishBoolean(body, "active", existing.Active),
        };
        await this.repository.SaveClassAsync(
            schoolClass,
            isNew: false,
            Audit(user, "更新本校班级", $"{grade} · {name} · {(schoolClass.Active ? "启用" : "停用")}"),
            cancellationToken);
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["schoolClass"] = ClassJson(schoolClass),
        });
    }

    /// <summary>
    /// A school-level caller can only create class admins in their own school, so any adminLevel or
    /// schoolId in the body is ignored for them; a super caller picks both.
    /// </summary>
    public async Task<AdminEndpointResult> CreateAdminAsync(
        string? sessionToken,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null)
        {
            return resolved.Error;
        }

        var user = resolved.User!;
        var username = Clean(Text(body["username"]), 50);
        // The password is neither trimmed nor shortened, and a missing, null or empty value
        // becomes "", which then fails the 8-character minimum.
        var password = TruthyText(body["password"]);
        var displayName = Clean(Text(body["displayName"]), 50);
        var adminLevel = Level(user) == "school"
            ? "class"
            : Clean(Text(body["adminLevel"]), 20);
        if (Level(user) is not ("super" or "school"))
        {
            return Error(403, "当前账号不能创建管理员");
        }

        // Any level other than the three named ones is rejected here, which also guarantees that
        // the LevelNames lookup below finds its key.
        if (username.Length is 0 || displayName.Length is 0 || password.Length < 8 ||
            adminLevel is not ("super" or "school" or "class"))
        {
            return Error(400, "请完整填写管理员账号、姓名、层级和至少 8 位密码");
        }

        var snapshot = await this.snapshotLoader.LoadAsync(cancellationToken);
        // Usernames must be unique across all users of any role, ignoring case.
        if (snapshot.Users.Any(item =>
                string.Equals(item.Username, username, StringComparison.OrdinalIgnoreCase)))
        {
            return Error(409, "该登录账号已存在");
        }

        // A super admin gets no school; a school-level caller always binds the new admin to their
        // own school; a super caller creating a school or class admin takes schoolId from the
        // body.
        var schoolId = adminLevel is "super"
            ? null
            : Level(user) == "school"
                ? user.SchoolId
                : Clean(Text(body["schoolId"]), 64);
        var classId = adminLevel == "class" ? Clean(Text(body["classId"]), 64) : null;
        if (adminLevel != "super" && !snapshot.Schools.Any(item =>
                item.Id == schoolId && item.Active && item.IsSourceSchool))
        {
            return Error(400, "校级和班级管理员必须绑定已启用的生源校");
        }

        // A class admin's class must belong to the school resolved above, so a class id from a
        // different school is rejected.
        if (adminLevel == "class" && !snapshot.Classes.Any(item =>
                item.Id == classId && item.SchoolId == schoolId))
        {
            return Error(400, "请选择该学校下的有效班级");
        }

        var record = new AdminUser(
            Uid("usr"),
            username,
            "admin",
            adminLevel,
            schoolId,
            classId,
            displayName,
            null,
            true,
            false,
            false,
            null,
            NowIso());
        // Only the hash of the password goes to the repository, and SafeUser leaves credentials
        // out of the response.
        await this.repository.CreateAdminAsync(
            record,
            this.passwords.Hash(password),
            Audit(user, "创建管理员", $"{record.DisplayName} · {LevelNames[adminLevel]}"),
            cancellationToken);
        return Result(201, new JsonObject
        {
            ["ok"] = true,
            ["admin"] = SafeUser(record),
        });
    }

    /// <summary>
    /// A super caller may edit any admin; a school-level caller may edit only class admins of their
    /// own school, and anything else gives the same 404.
    /// </summary>
    public async Task<AdminEndpointResult> UpdateAdminAsync(
        string? sessionToken,
        string adminId,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null)
        {
            return resolved.Error;
        }

        var user = resolved.User!;
        if (Level(user) is not ("super" or "school"))
        {
            return Error(403, "当前账号不能维护管理员");
        }

        var snapshot = await this.snapshotLoader.LoadAsync(cancellationToken);
        var target = snapshot.Users.FirstOrDefault(item =>
            item.Id == adminId && item.Role == "admin" &&
            (Level(user) == "super" ||
             (item.AdminLevel == "class" && item.SchoolId == user.SchoolId)));
        if (target is null)
        {
            return Error(404, "管理员账户不存在或不在当前管理范围");
        }

        // Self-deactivation is refused only when the body carries a literal false for active.
        if (target.Id == user.Id && ExactlyFalse(body["active"]))
        {
            return Error(409, "不能停用当前正在使用的管理员账户");
        }

        // An absent, null or empty classId keeps the current class. For class admins the result
        // must match a class in the target's own school; other levels keep their stored ClassId.
        var requestedClassId = Clean(
            TruthyText(body["classId"], target.ClassId ?? string.Empty), 64);
        var targetClass = target.AdminLevel == "class"
            ? snapshot.Classes.FirstOrDefault(item =>
                item.Id == requestedClassId && item.SchoolId == target.SchoolId)
            : null;
        if (target.AdminLevel == "class" && targetClass is null)
        {
            return Error(400, "请选择该管理员所属学校的有效班级");
        }

        // An empty password means no change. Any value of 1 to 7 characters is rejected, so "abc"
        // gives 400.
        var password = TruthyText(body["password"]);
        if (password.Length is > 0 and < 8)
        {
            return Error(400, "重置密码至少 8 位");
        }

        var displayName = Clean(TruthyText(body["displayName"], target.DisplayName), 50);
        var active = NullishBoolean(body, "active", target.Active);
        var updated = target with
        {
            DisplayName = displayName,
            ClassId = targetClass?.Id ?? target.ClassId,
            Active = active,
        };
        await this.repository.UpdateAdminAsync(
            updated.Id,
            updated.DisplayName,
            updated.ClassId,
            updated.Active,
            password.Length is 0 ? null : this.passwords.Hash(password),
            Audit(user, "维护管理员账户",
                $"{updated.DisplayName} · {LevelNames[updated.AdminLevel ?? "super"]} · " +
                (active ? "启用" : "停用")),
            cancellationToken);
        // Runs after the repository write: a deactivated admin or one with a new password loses
        // every open session and must log in again.
        if (!active || password.Length is 0 is false)
        {
            await this.authenticationState.DeleteUserSessionsAsync(updated.Id);
        }

        return Success(new JsonObject
        {
            ["ok"] = true,
            ["admin"] = SafeUser(updated),
        });
    }

    /// <summary>
    /// Issues a random temporary password for another admin in the caller's scope. It passes true
    /// for active, so a deactivated account is enabled again, and it ends all of the target's
    /// sessions.
    /// </summary>
    public async Task<AdminEndpointResult> ResetAdminPasswordAsync(
        string? sessionToken,
        string adminId,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null)
        {
            return resolved.Error;
        }

        var user = resolved.User!;
        if (Level(user) is not ("super" or "school"))
        {
            return Error(403, "当前账号不能重置管理员密码");
        }

        var snapshot = await this.snapshotLoader.LoadAsync(cancellationToken);
        var target = snapshot.Users.FirstOrDefault(item =>
            item.Id == adminId && item.Role == "admin" &&
            (Level(user) == "super" ||
             (item.AdminLevel == "class" && item.SchoolId == user.SchoolId)));
        if (target is null)
        {
            return Error(404, "管理员账户不存在或不在当前管理范围");
        }

        // Callers change their own password elsewhere, so their own id is refused here.
        if (target.Id == user.Id)
        {
            return Error(409, "当前账号请在“账户安全”中修改自己的密码");
        }

        // Seven random bytes give 12 Base64 characters, two of them '=' padding; trimming the
        // padding leaves 10, so the password is always 16 characters long.
        var temporaryPassword = "Reset-" + Base64Url(RandomNumberGenerator.GetBytes(7));
        await this.repository.UpdateAdminAsync(
            target.Id,
            target.DisplayName,
            target.ClassId,
            true,
            this.passwords.Hash(temporaryPassword),
            Audit(user, "重置管理员密码", $"{target.DisplayName} · {target.Username}"),
            cancellationToken);
        await this.authenticationState.DeleteUserSessionsAsync(target.Id);
        // The plain temporary password is returned only in this response; only its hash is stored.
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["username"] = target.Username,
            ["temporaryPassword"] = temporaryPassword,
        });
    }

    /// <summary>
    /// Only super admins may change the setting. The value uses JavaScript truthiness, so a missing
    /// field, 0 or "" turns self-registration off.
    /// </summary>
    public async Task<AdminEndpointResult> UpdateSelfRegistrationAsync(
        string? sessionToken,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null)
        {
            return resolved.Error;
        }

        var user = resolved.User!;
        if (Level(user) != "super")
        {
            return Error(403, "当前管理员层级无权执行此操作");
        }

        var enabled = JsBoolean(body["enabled"]);
        await this.repository.UpdateSelfRegistrationAsync(
            enabled,
            Audit(
                user,
                enabled ? "开启自主注册" : "关闭自主注册",
                enabled ? "考生可从公开入口申请报名号" : "仅允许使用学校下发的报名号登录"),
            cancellationToken);
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["enabled"] = enabled,
        });
    }

    /// <summary>
    /// Missing token, unknown session and inactive or archived user all give the same 401, so the
    /// caller cannot tell them apart. A valid session of a non-admin role gives 403.
    /// </summary>
    private async Task<ResolvedAdmin> ResolveAsync(
        string? sessionToken,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(sessionToken))
        {
            return ResolvedAdmin.Failed(Error(401, "请先登录"));
        }

        var userId = await this.authenticationState.GetSessionUserIdAsync(sessionToken);
        if (userId is null)
        {
            return ResolvedAdmin.Failed(Error(401, "请先登录"));
        }

        var user = await this.authenticationRepository.FindUserByIdAsync(userId, cancellationToken);
        if (user is null || !user.Active || user.ArchivedAt is not null)
        {
            return ResolvedAdmin.Failed(Error(401, "请先登录"));
        }

        return user.Role == "admin"
            ? new ResolvedAdmin(user, null)
            : ResolvedAdmin.Failed(Error(403, "当前账号无权执行此操作"));
    }

    private static JsonObject SchoolJson(AdminSchool item) => new()
    {
        ["id"] = item.Id,
        ["name"] = item.Name,
        ["code"] = item.Code,
        ["address"] = item.Address,
        ["isSourceSchool"] = item.IsSourceSchool,
        ["isAdmissionSchool"] = item.IsAdmissionSchool,
        ["active"] = item.Active,
    };

    private static JsonObject ClassJson(AdminClass item) => new()
    {
        ["id"] = item.Id,
        ["schoolId"] = item.SchoolId,
        ["name"] = item.Name,
        ["grade"] = item.Grade,
        ["active"] = item.Active,
    };

    /// <summary>
    /// adminLevel is set only for admin roles, with a null level shown as "super", matching Level.
    /// Archived is sent as a flag rather than the timestamp, and no password data is included.
    /// </summary>
    private static JsonObject SafeUser(AdminUser item) => new()
    {
        ["id"] = item.Id,
        ["username"] = item.Username,
        ["role"] = item.Role,
        ["adminLevel"] = item.Role == "admin" ? item.AdminLevel ?? "super" : null,
        ["schoolId"] = item.SchoolId,
        ["classId"] = item.ClassId,
        ["displayName"] = item.DisplayName,
        ["candidateNumber"] = item.CandidateNumber,
        ["mustChangePassword"] = item.MustChangePassword,
        ["totpEnabled"] = item.TotpEnabled,
        ["archived"] = item.ArchivedAt is not null,
    };

    /// <summary>
    /// Each audit entry gets a new "log" id, the acting admin's id and the current UTC time.
    /// </summary>
    private static AdminAuditEntry Audit(
        AuthenticationUser user,
        string action,
        string detail) => new(Uid("log"), user.Id, action, detail, NowIso());

    /// <summary>
    /// JsonObject gives null both for an absent property and for a JSON null, so either case falls
    /// back to the stored value.
    /// </summary>
    private static string NullishText(
        JsonObject body,
        string property,
        string fallback) =>
        body[property] is null ? fallback : Text(body[property]);

    private static bool NullishBoolean(
        JsonObject body,
        string property,
        bool fallback) =>
        body[property] is null ? fallback : JsBoolean(body[property]);

    /// <summary>
    /// True only for a JSON boolean false; a missing node, null, 0, "" or the string "false" all
    /// give false.
    /// </summary>
    private static bool ExactlyFalse(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<bool>(out var boolean) && !boolean;

    /// <summary>
    /// Follows JavaScript truthiness. Null is false and objects and arrays are true. Booleans stand
    /// for themselves and strings are true when not empty. Numbers are true unless 0 or NaN, and a
    /// value that is none of these counts as true.
    /// </summary>
    private static bool JsBoolean(JsonNode? node)
    {
        if (node is null)
        {
            return false;
        }

        if (node is not JsonValue value)
        {
            return true;
        }

        if (value.TryGetValue<bool>(out var boolean))
        {
            return boolean;
        }

        if (value.TryGetValue<string>(out var text))
        {
            return text.Length > 0;
        }

        return !value.TryGetValue<double>(out var number) ||
               (number != 0 && !double.IsNaN(number));
    }

    /// <summary>
    /// Falls back when the node is falsy, so 0, false, "" and null all give the fallback, while a
    /// string of spaces passes through as text.
    /// </summary>
    private static string TruthyText(JsonNode? node, string fallback = "") =>
        JsBoolean(node) ? Text(node) : fallback;

    /// <summary>
    /// Strings come back as they are, booleans as "true"/"false" and numbers in invariant culture
    /// (12.5 gives "12.5"). Objects and arrays come back as their JSON text, and null gives "".
    /// </summary>
    private static string Text(JsonNode? node)
    {
        if (node is JsonValue value)
        {
            if (value.TryGetValue<string>(out var text))
            {
                return text;
            }

            if (value.TryGetValue<bool>(out var boolean))
            {
                return boolean ? "true" : "false";
            }

            if (value.TryGetValue<double>(out var number))
            {
                return number.ToString(CultureInfo.InvariantCulture);
            }
        }

        return node?.ToJsonString() ?? string.Empty;
    }

    /// <summary>
    /// Trims first and then cuts to the limit, so "  abcd " with a limit of 3 gives "abc". Empty
    /// input stays empty.
    /// </summary>
    private static string Clean(string value, int maximum)
    {
        var cleaned = value.Trim();
        return cleaned[..Math.Min(cleaned.Length, maximum)];
    }

    /// <summary>
    /// An admin with no stored level is treated as super everywhere in this class.
    /// </summary>
    private static string Level(AuthenticationUser user) => user.AdminLevel ?? "super";

    /// <summary>
    /// Ids take the form prefix_time_random: the current Unix milliseconds in base 36, then 4
    /// random bytes as 8 lowercase hex digits. Ids made in the same millisecond differ only in the
    /// random part.
    /// </summary>
    private static string Uid(string prefix) =>
        $"{prefix}_{ToBase36(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())}_" +
        $"{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4))}";

    /// <summary>
    /// Builds digits from the right end of the buffer. For 1000: 1000 % 36 = 28 gives 's', and 27
    /// gives 'r', so the result is "rs". The do-while makes 0 come out as "0".
    /// </summary>
    private static string ToBase36(long value)
    {
        // Sixteen characters are more than enough, since the largest long takes 13 base-36 digits.
        Span<char> buffer = stackalloc char[16];
        var index = buffer.Length;
        do
        {
            buffer[--index] = "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(value % 36)];
            value /= 36;
        } while (value > 0);
        return new string(buffer[index..]);
    }

    /// <summary>
    /// Always UTC with milliseconds and a literal Z suffix, in the format JavaScript's toISOString
    /// produces.
    /// </summary>
    private static string NowIso() =>
        DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Turns standard Base64 into its URL-safe form by dropping '=' padding and swapping '+' and
    /// '/' for '-' and '_'.
    /// </summary>
    private static string Base64Url(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static AdminEndpointResult Success(JsonObject body) => Result(200, body);

    private static AdminEndpointResult Result(int statusCode, JsonObject body) =>
        new(statusCode, body);

    /// <summary>
    /// Every failure has the same body shape: ok set to false plus a message.
    /// </summary>
    private static AdminEndpointResult Error(int status, string message) => Result(
        status,
        new JsonObject { ["ok"] = false, ["message"] = message });

    /// <summary>
    /// The factory and the success path in ResolveAsync each set exactly one of User and Error,
    /// which is why callers can use User! once Error is null.
    /// </summary>
    private sealed record ResolvedAdmin(AuthenticationUser? User, AdminEndpointResult? Error)
    {
        public static ResolvedAdmin Failed(AdminEndpointResult error) => new(null, error);
    }

    /// <summary>
    /// Turns the three admin levels into their display names for audit details; the lookup uses the
    /// exact, case-sensitive key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LevelNames =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["super"] = "超级管理员",
            ["school"] = "校级管理员",
            ["class"] = "班级管理员",
        };

    /// <summary>
    /// Matched after upper-casing, so only ASCII capitals, digits, underscore and hyphen remain
    /// allowed. The + requires at least one character.
    /// </summary>
    [GeneratedRegex("^[A-Z0-9_-]+$", RegexOptions.CultureInvariant)]
    private static partial Regex SchoolCodePattern();
}
