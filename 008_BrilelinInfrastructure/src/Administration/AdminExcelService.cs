/*
 * Builds Excel workbooks from directory, operational and center snapshots, and applies uploaded
 * workbooks back to the system, for authenticated admins. Every public call first resolves the
 * session token to an active, unarchived admin, then checks the resource key against ResourceNames
 * and SystemWorkbook. Exports filter rows by the admin's school or class scope and by optional
 * selected ids, then hand JsonObject rows to SystemWorkbook.Build. Imports parse rows with
 * SystemWorkbook.Parse and process them one at a time, either writing directly or calling the
 * organization, center and result services. The first invalid row stops the import, and rows
 * before it stay applied.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Candidate;
using Brilelin.Infrastructure.Spreadsheets;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Stateless apart from its injected collaborators, so each call reloads the snapshots it needs
/// rather than caching them between requests.
/// </summary>
internal sealed class AdminExcelService(
    IAuthenticationStateStore authenticationState,
    AuthenticationRepository authenticationRepository,
    AdminAccountBatchSnapshotLoader directoryLoader,
    AdminOperationalSnapshotLoader operationalLoader,
    AdminCenterSnapshotLoader centerLoader,
    AdminWriteRepository writeRepository,
    CandidateWriteRepository candidateWriteRepository,
    RegionCatalog regionCatalog,
    IAdminOrganizationService organizationService,
    IAdminCenterService centerService,
    IAdminResultService resultService
) : IAdminExcelService {
    /// <summary>
    /// Maps each supported resource key to the display name used in the download file name. A key
    /// missing here is rejected with 404 by both ExportAsync and ImportAsync, even if
    /// SystemWorkbook supports it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ResourceNames = new Dictionary<string, string>(StringComparer.Ordinal) {
        ["classes"] = "班级台账",
        ["class_admins"] = "班级管理员",
        ["account_quotas"] = "报名号班级配额",
        ["account_results"] = "报名号下发结果",
        ["candidates"] = "考生资料",
        ["registrations"] = "考试报名台账",
        ["payments"] = "考试缴费名单",
        ["centers"] = "考点考场档案",
        ["results"] = "成绩台账"
    };

    /// <summary>
    /// Returns either workbook bytes with a status of 200, or a DocumentError that carries the JSON
    /// error body and leaves bytes, content type and file name null.
    /// </summary>
    public async Task<AdminDocumentResult> ExportAsync(string sessionToken, string resource, bool template, string examId, string batchId, IReadOnlySet<string> selectedIds, CancellationToken cancellationToken) {
        // Authentication runs before the resource check, so an unauthenticated caller gets 401
        // even for an unknown resource.
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null) return DocumentError(resolved.Error);
        if (!ResourceNames.ContainsKey(resource) || !SystemWorkbook.Supports(resource))
            return DocumentError(Error(404, "Excel 数据类型不存在"));
        var user = resolved.User;
        if (!CanRead(user, resource)) return DocumentError(Error(403, "当前账号不能导出该数据"));
        // Results exports go to resultService with the session token and examId, so batchId plays
        // no part in them and this class's row builders are skipped.
        if (resource == "results")
            return await resultService.ExportAsync(sessionToken, examId, selectedIds, cancellationToken);
        // A template request builds no data rows, so Build writes only the column layout.
        // ExportRowsAsync returns null only when an account_results batch is missing or outside
        // the caller's schools.
        var rows = template ? [] : await ExportRowsAsync(user, resource, batchId, selectedIds, cancellationToken);
        if (rows is null) return DocumentError(Error(404, "批次不存在或不在当前学校范围内"));
        // The file name uses today's UTC date, so it can differ from the local date near midnight.
        var bytes = SystemWorkbook.Build(resource, rows, template, "");
        var suffix = template ? "导入模板" : "导出";
        return new AdminDocumentResult(
            200,
            bytes,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            $"{ResourceNames[resource]}-{suffix}-{DateTime.UtcNow:yyyy-MM-dd}.xlsx",
            null
        );
    }

    /// <summary>
    /// Returns a JSON body with ok, count and, for quotas, the parsed quota list; errors come back
    /// as an ok=false body with a message.
    /// </summary>
    public async Task<AdminEndpointResult> ImportAsync(string sessionToken, string resource, byte[] content, CancellationToken cancellationToken) {
        var resolved = await ResolveAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null) return resolved.Error;
        if (!ResourceNames.ContainsKey(resource) || !SystemWorkbook.Supports(resource))
            return Error(404, "Excel 数据类型不存在");
        // These three lists are rejected before parsing, so a malformed upload of them still gets
        // this 400 and not a parse error.
        if (resource is "account_results" or "registrations" or "payments") return Error(400, "该清单只支持导出");
        IReadOnlyList<JsonObject> rows;
        // Parse failures keep the status code chosen by WorkbookException and are not forced to
        // 400.
        try { rows = SystemWorkbook.Parse(resource, content); }
        catch (WorkbookException exception) { return Error(exception.StatusCode, exception.Message); }
        // Result rows are only handed to resultService's preview call with the caller's token, so
        // any permission check for results is left to that service.
        if (resource == "results")
            return await resultService.PreviewImportAsync(
                sessionToken,
                new JsonArray([.. rows.Select(item => (JsonNode)item)]),
                cancellationToken
            );
        var user = resolved.User;
        // Each importer checks the admin level it needs. Candidates has no level gate here and
        // relies on InScope for each row.
        return resource switch {
            "classes" => await ImportClassesAsync(user, rows, cancellationToken),
            "class_admins" => await ImportClassAdminsAsync(sessionToken, user, rows, cancellationToken),
            "account_quotas" => await ImportQuotasAsync(user, rows, cancellationToken),
            "candidates" => await ImportCandidatesAsync(user, rows, cancellationToken),
            "centers" => await ImportCentersAsync(sessionToken, user, rows, cancellationToken),
            _ => Error(400, "该 Excel 类型仅支持导出")
        };
    }

    /// <summary>
    /// Builds one JsonObject per exported row, keyed by the column names SystemWorkbook expects.
    /// Unmatched lookups fall back to empty strings or the profile's own text fields.
    /// </summary>
    private async Task<IReadOnlyList<JsonObject>?> ExportRowsAsync(
        AuthenticationUser user,
        string resource,
        string batchId,
        IReadOnlySet<string> selectedIds,
        CancellationToken cancellationToken
    ) {
        var directory = await directoryLoader.LoadAsync(cancellationToken);
        // A super admin sees every school. Any other admin sees only their own school, or no
        // school at all when SchoolId is null, which empties every school-filtered export.
        var schoolIds = Level(user) == "super"
            ? directory.Schools.Select(item => item.Id).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(user.SchoolId is not null ? [user.SchoolId] : [], StringComparer.Ordinal);
        // Class status is written as 启用 for active and 停用 for inactive; ImportClassesAsync reads
        // back only 停用 as inactive.
        if (resource == "classes") return directory.Classes
            .Where(item => schoolIds.Contains(item.SchoolId) && Selected(item.Id, selectedIds))
            .Select(item => new JsonObject {
                ["schoolCode"] = directory.Schools.FirstOrDefault(school => school.Id == item.SchoolId)?.Code ?? "",
                ["grade"] = item.Grade, ["name"] = item.Name, ["status"] = item.Active ? "启用" : "停用"
            })
            .ToArray();
        // Only class-level admins are exported. initialPassword is always blank, which works on
        // re-import because existing accounts need no password.
        if (resource == "class_admins") return directory.Users
            .Where(item => item.Role == "admin" && item.AdminLevel == "class" && Selected(item.Id, selectedIds) && item.SchoolId is not null && schoolIds.Contains(item.SchoolId))
            .Select(item => new JsonObject {
                ["schoolCode"] = directory.Schools.FirstOrDefault(school => school.Id == item.SchoolId)?.Code ?? "",
                ["className"] = directory.Classes.FirstOrDefault(entry => entry.Id == item.ClassId)?.Name ?? "",
                ["displayName"] = item.DisplayName, ["username"] = item.Username, ["initialPassword"] = "",
                ["status"] = item.Active ? "启用" : "停用"
            })
            .ToArray();
        // Lists the active classes with a count of 0. ImportQuotasAsync skips zero rows, so the
        // sheet works as a form in which only the edited counts matter.
        if (resource == "account_quotas") return directory.Classes
            .Where(item => item.Active && schoolIds.Contains(item.SchoolId) && Selected(item.Id, selectedIds))
            .Select(item => new JsonObject { ["className"] = item.Name, ["count"] = 0 })
            .ToArray();
        if (resource == "account_results") {
            // The batch must belong to one of the caller's schools; otherwise the null return
            // becomes a 404 in ExportAsync.
            var batch = directory.Batches.FirstOrDefault(item => item.Id == batchId && schoolIds.Contains(item.SchoolId));
            if (batch is null) return null;
            // Items are ordered by Position and include the stored initial passwords, which is why
            // CanRead keeps this list from class-level admins.
            return directory.Items.Where(item => item.BatchId == batch.Id && Selected(item.Id, selectedIds)).OrderBy(item => item.Position).Select(item => new JsonObject {
                ["batchId"] = batch.Id,
                ["className"] = directory.Classes.FirstOrDefault(entry => entry.Id == item.ClassId)?.Name ?? "",
                ["candidateNumber"] = item.CandidateNumber,
                ["initialPassword"] = item.InitialPassword
            }).ToArray();
        }
        // The operational snapshot is loaded only for resources past this point; directory-only
        // exports return above without it.
        var operational = await operationalLoader.LoadAsync(cancellationToken);
        // Candidates are scoped per profile with InScope, not by schoolIds, so a class-level admin
        // gets only their own class.
        if (resource == "candidates") return operational.Profiles
            .Where(item => InScope(user, item) && Selected(item.UserId, selectedIds))
            .Select(profile => new JsonObject {
                ["candidateNumber"] = operational.Users.FirstOrDefault(item => item.Id == profile.UserId)?.CandidateNumber ?? "",
                ["name"] = Text(profile.Data["name"]), ["gender"] = Text(profile.Data["gender"]),
                ["idNumber"] = Text(profile.Data["idNumber"]).StartsWith("PENDING-", StringComparison.Ordinal) ? "" : Text(profile.Data["idNumber"]),
                ["phone"] = Text(profile.Data["phone"]), ["email"] = Text(profile.Data["email"]),
                ["nativePlace"] = Text(profile.Data["nativePlace"]), ["provinceCode"] = Text(profile.Data["provinceCode"]),
                ["provinceName"] = Text(profile.Data["provinceName"]), ["cityCode"] = Text(profile.Data["cityCode"]),
                ["cityName"] = Text(profile.Data["cityName"]), ["districtCode"] = Text(profile.Data["districtCode"]),
                ["districtName"] = Text(profile.Data["districtName"]), ["address"] = Text(profile.Data["address"]),
                ["className"] = directory.Classes.FirstOrDefault(item => item.Id == profile.ClassId)?.Name ?? Text(profile.Data["grade"]),
                ["ethnicity"] = Text(profile.Data["ethnicity"]), ["birthDate"] = Text(profile.Data["birthDate"]),
                ["postalCode"] = Text(profile.Data["postalCode"]), ["guardianName"] = Text(profile.Data["guardianName"]),
                ["guardianPhone"] = Text(profile.Data["guardianPhone"])
            })
            .ToArray();
        // Registration ids are filtered before the profile join. Registrations whose user has no
        // profile are dropped, since scope cannot be checked without one.
        if (resource == "registrations") return operational.Registrations
            .Where(item => Selected(item.Id, selectedIds))
            .Select(registration => (Registration: registration, Profile: operational.Profiles.FirstOrDefault(profile => profile.UserId == registration.UserId)))
            .Where(item => item.Profile is not null && InScope(user, item.Profile))
            .Select(item => {
                var profile = item.Profile!;
                var exam = operational.Exams.FirstOrDefault(exam => exam.Id == item.Registration.ExamId);
                var account = operational.Users.FirstOrDefault(account => account.Id == item.Registration.UserId);
                // subjectIds is read leniently: a missing or non-array value gives an empty set,
                // and the subject names column then stays empty.
                var ids = item.Registration.Data["subjectIds"] as JsonArray ?? [];
                var subjectIds = ids.Select(Text).ToHashSet(StringComparer.Ordinal);
                var subjects = (exam?.Subjects ?? []).Where(subject => subjectIds.Contains(Text(subject["id"]))).ToArray();
                return new JsonObject {
                    ["candidateNumber"] = account?.CandidateNumber ?? Text(item.Registration.Data["registrationNumber"]),
                    ["candidateName"] = Text(profile.Data["name"]) is { Length: > 0 } name ? name : account?.DisplayName ?? "",
                    ["schoolName"] = directory.Schools.FirstOrDefault(school => school.Id == profile.SchoolId)?.Name ?? Text(profile.Data["school"]),
                    ["className"] = directory.Classes.FirstOrDefault(entry => entry.Id == profile.ClassId)?.Name ?? Text(profile.Data["grade"]),
                    ["examCode"] = Text(exam?.Data["code"]), ["examName"] = Text(exam?.Data["name"]),
                    ["subjectNames"] = string.Join('、', subjects.Select(subject => Text(subject["name"]))),
                    ["registrationStatus"] = item.Registration.Status switch { "approved" => "已通过", "rejected" => "已退回", _ => "待审核" },
                    ["paymentStatus"] = item.Registration.PaymentStatus == "paid" ? "已缴费" : "待缴费",
                    ["reviewNote"] = Text(item.Registration.Data["reviewNote"])
                };
            })
            .ToArray();
        // Same join as registrations, but only approved registrations are listed, whether paid or
        // not.
        if (resource == "payments") return operational.Registrations
            .Where(item => item.Status == "approved" && Selected(item.Id, selectedIds))
            .Select(registration => (Registration: registration, Profile: operational.Profiles.FirstOrDefault(profile => profile.UserId == registration.UserId)))
            .Where(item => item.Profile is not null && InScope(user, item.Profile))
            .Select(item => {
                var profile = item.Profile!;
                var exam = operational.Exams.FirstOrDefault(exam => exam.Id == item.Registration.ExamId);
                var account = operational.Users.FirstOrDefault(account => account.Id == item.Registration.UserId);
                var ids = item.Registration.Data["subjectIds"] as JsonArray ?? [];
                var subjectIds = ids.Select(Text).ToHashSet(StringComparer.Ordinal);
                var subjects = (exam?.Subjects ?? []).Where(subject => subjectIds.Contains(Text(subject["id"]))).ToArray();
                return new JsonObject {
                    ["examCode"] = Text(exam?.Data["code"]), ["examName"] = Text(exam?.Data["name"]),
                    ["schoolName"] = directory.Schools.FirstOrDefault(school => school.Id == profile.SchoolId)?.Name ?? Text(profile.Data["school"]),
                    ["className"] = directory.Classes.FirstOrDefault(entry => entry.Id == profile.ClassId)?.Name ?? Text(profile.Data["grade"]),
                    ["candidateNumber"] = account?.CandidateNumber ?? Text(item.Registration.Data["registrationNumber"]),
                    ["candidateName"] = Text(profile.Data["name"]) is { Length: > 0 } name ? name : account?.DisplayName ?? "",
                    ["subjectNames"] = string.Join('、', subjects.Select(subject => Text(subject["name"]))),
                    ["amountDue"] = Math.Round(subjects.Sum(subject => Number(subject["fee"])), 2),
                    ["paymentStatus"] = item.Registration.PaymentStatus == "paid" ? "已缴费" : "待缴费",
                    ["paidAt"] = Text(item.Registration.Data["paidAt"]),
                    ["paidByName"] = directory.Users.FirstOrDefault(entry => entry.Id == item.Registration.PaidBy)?.DisplayName ?? ""
                };
            })
            .ToArray();
        // Writes one row per room, repeating the center fields on each, which matches the grouping
        // by centerCode that ImportCentersAsync uses.
        if (resource == "centers") {
            var centers = await centerLoader.LoadAsync(cancellationToken);
            return centers.Centers
                .Where(item => schoolIds.Contains(item.SchoolId) && Selected(item.Id, selectedIds))
                .SelectMany(center => {
                    var rooms = centers.Rooms.Where(item => item.CenterId == center.Id).ToArray();
                    // A center with no rooms still gets one row through a placeholder room with an
                    // empty Id, so the center appears in the export.
                    if (rooms.Length == 0) rooms = [new AdminCenterRoom("", center.Id, "", "", "", "", 0, "", 1, 0, "", "active", "")];
                    return rooms.Select(room => new JsonObject {
                        ["schoolCode"] = directory.Schools.FirstOrDefault(item => item.Id == center.SchoolId)?.Code ?? "",
                        ["centerCode"] = center.Code, ["centerName"] = center.Name,
                        ["provinceCode"] = center.ProvinceCode, ["provinceName"] = center.ProvinceName,
                        ["cityCode"] = center.CityCode, ["cityName"] = center.CityName,
                        ["districtCode"] = center.DistrictCode, ["districtName"] = center.DistrictName,
                        ["address"] = center.Address, ["managerName"] = center.ManagerName,
                        ["managerPhone"] = center.ManagerPhone, ["contact"] = center.Contact,
                        ["emergencyPhone"] = center.EmergencyPhone, ["gateOpenTime"] = center.GateOpenTime,
                        ["transport"] = center.Transport,
                        ["centerStatus"] = center.Status == "inactive" ? "停用" : "启用",
                        ["centerNotes"] = center.Notes, ["roomCode"] = room.Code, ["roomName"] = room.Name,
                        ["building"] = room.Building, ["floor"] = room.Floor,
                        ["capacity"] = room.Id.Length == 0 ? "" : room.Capacity,
                        ["seatPlan"] = room.SeatPlan, ["roomType"] = RoomTypeName(room.RoomType),
                        ["roomStatus"] = room.Status == "inactive" ? "停用" : "启用",
                        ["roomNotes"] = room.Notes
                    });
                })
                .ToArray();
        }
        // Reached by any resource without a builder above. It returns an empty list, not null, so
        // the export succeeds with no rows.
        return [];
    }

    /// <summary>
    /// An empty selection means export everything in scope; otherwise only listed ids are kept.
    /// </summary>
    private static bool Selected(string id, IReadOnlySet<string> selectedIds) => selectedIds.Count == 0 || selectedIds.Contains(id);

    /// <summary>
    /// Upserts classes by school and exact class name, saving each row with an audit entry as soon
    /// as it validates.
    /// </summary>
    private async Task<AdminEndpointResult> ImportClassesAsync(AuthenticationUser user, IReadOnlyList<JsonObject> rows, CancellationToken cancellationToken) {
        if (Level(user) is not ("school" or "super")) return Error(403, "当前账号不能导入班级");
        var directory = await directoryLoader.LoadAsync(cancellationToken);
        var classes = directory.Classes.ToList();
        foreach (var row in rows) {
            var school = directory.Schools.FirstOrDefault(item => item.Code.Equals(Text(row["schoolCode"]), StringComparison.OrdinalIgnoreCase));
            // School codes match case-insensitively. A school-level admin may only touch their own
            // school, while super admins may name any school.
            if (school is null || Level(user) == "school" && school.Id != user.SchoolId) return RowError(row, "学校代码无效或不在管理范围内");
            var name = Clean(Text(row["name"]), 100);
            var grade = Clean(Text(row["grade"]), 60);
            if (name.Length == 0 || grade.Length == 0) return RowError(row, "年级和班级名称不能为空");
            // Class names match case-sensitively after trimming. Checking the local list lets a
            // name repeated within the same file update the class the earlier row created, instead
            // of creating a second one.
            var existing = classes.FirstOrDefault(item => item.SchoolId == school.Id && item.Name == name);
            var next = existing is null
                ? new AdminClass(Uid("class"), school.Id, name, grade, Text(row["status"]) != "停用")
                : existing with { Grade = grade, Active = Text(row["status"]) != "停用" };
            await writeRepository.SaveClassAsync(next, existing is null, Audit(user, existing is null ? "Excel 新增班级" : "Excel 更新班级", $"{school.Name} · {name}"), cancellationToken);
            // Only new classes are added locally; updated rows keep the same Id, so later matches
            // still resolve to the right record.
            if (existing is null) classes.Add(next);
        }
        // count is the number of input rows, not the number of classes created.
        return Success(new JsonObject { ["ok"] = true, ["count"] = rows.Count });
    }

    /// <summary>
    /// Creates or updates class-level admins through organizationService, which applies its own
    /// checks with the caller's token.
    /// </summary>
    private async Task<AdminEndpointResult> ImportClassAdminsAsync(string token, AuthenticationUser user, IReadOnlyList<JsonObject> rows, CancellationToken cancellationToken) {
        if (Level(user) != "school") return Error(403, "班级管理员 Excel 导入由校级管理员执行");
        foreach (var row in rows) {
            // The directory is reloaded for each row, so an account created by an earlier row is
            // found as existing and updated, not created twice.
            var directory = await directoryLoader.LoadAsync(cancellationToken);
            var school = directory.Schools.FirstOrDefault(item => item.Id == user.SchoolId && item.Code.Equals(Text(row["schoolCode"]), StringComparison.OrdinalIgnoreCase));
            var schoolClass = directory.Classes.FirstOrDefault(item => item.SchoolId == user.SchoolId && item.Name == Clean(Text(row["className"]), 100));
            if (school is null || schoolClass is null) return RowError(row, "学校代码或班级名称无效");
            var username = Clean(Text(row["username"]), 50);
            var name = Clean(Text(row["displayName"]), 50);
            var password = Text(row["initialPassword"]);
            if (username.Length == 0 || name.Length == 0) return RowError(row, "管理员姓名和登录账号不能为空");
            // Usernames are compared case-insensitively, so two rows that differ only in case
            // target the same account.
            var existing = directory.Users.FirstOrDefault(item => item.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
            // An existing username may only be reused when it belongs to a class-level admin of
            // the caller's school; any other owner blocks the row.
            if (existing is not null && (existing.AdminLevel != "class" || existing.SchoolId != user.SchoolId)) return RowError(row, "登录账号已被其他用户占用");
            // The 8-character minimum applies only to new accounts. For updates the password,
            // which may be empty, is passed through to UpdateAdminAsync.
            if (existing is null && password.Length < 8) return RowError(row, "新建管理员的初始密码至少 8 位");
            var body = new JsonObject {
                ["username"] = username, ["displayName"] = name, ["password"] = password,
                ["classId"] = schoolClass.Id, ["active"] = Text(row["status"]) != "停用"
            };
            var result = existing is null
                ? await organizationService.CreateAdminAsync(token, body, cancellationToken)
                : await organizationService.UpdateAdminAsync(token, existing.Id, body, cancellationToken);
            // A non-2xx service result becomes a row error carrying the service's message.
            if (result.StatusCode is < 200 or >= 300) return RowError(row, Text(result.Body["message"]));
        }
        return Success(new JsonObject { ["ok"] = true, ["count"] = rows.Count });
    }

    /// <summary>
    /// Validates quota requests without writing anything. The returned quotas list is the whole
    /// result for the caller to act on.
    /// </summary>
    private async Task<AdminEndpointResult> ImportQuotasAsync(AuthenticationUser user, IReadOnlyList<JsonObject> rows, CancellationToken cancellationToken) {
        if (Level(user) != "school") return Error(403, "班级配额模板仅供校级管理员使用");
        var directory = await directoryLoader.LoadAsync(cancellationToken);
        var quotas = new JsonArray();
        // Rows whose count is 0, blank or not numeric are skipped silently, because Number turns
        // unparsable text into 0.
        foreach (var row in rows.Where(item => Number(item["count"]) > 0)) {
            var count = Number(row["count"]);
            var schoolClass = directory.Classes.FirstOrDefault(item => item.SchoolId == user.SchoolId && item.Name == Clean(Text(row["className"]), 100) && item.Active);
            // count % 1 rejects fractions. For example, 2.5 fails while 3 passes. The class must
            // be active and in the caller's school.
            if (schoolClass is null || count % 1 != 0 || count < 1 || count > 200) return RowError(row, "班级不存在，或申领数量不在 1—200 之间");
            quotas.Add(new JsonObject { ["classId"] = schoolClass.Id, ["className"] = schoolClass.Name, ["count"] = (int)count });
        }
        // A sheet whose counts are all zero returns 400 and not an empty success.
        if (quotas.Count == 0) return Error(400, "模板中没有大于 0 的申领数量");
        return Success(new JsonObject { ["ok"] = true, ["count"] = quotas.Count, ["quotas"] = quotas });
    }

    /// <summary>
    /// Submits profile changes for approval. For each row it builds the new profile data, picks an
    /// assignee from the first step of the active workflow, and saves the data with a new pending
    /// workflow instance and its submit action.
    /// </summary>
    private async Task<AdminEndpointResult> ImportCandidatesAsync(AuthenticationUser user, IReadOnlyList<JsonObject> rows, CancellationToken cancellationToken) {
        var operational = await operationalLoader.LoadAsync(cancellationToken);
        var directory = await directoryLoader.LoadAsync(cancellationToken);
        var pendingProfiles = new HashSet<string>(StringComparer.Ordinal);
        var assignedCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var row in rows) {
            // Candidate numbers match exactly after trimming and truncation to 120 characters.
            var account = operational.Users.FirstOrDefault(item => item.CandidateNumber == Clean(Text(row["candidateNumber"]), 120));
            var profile = operational.Profiles.FirstOrDefault(item => item.UserId == account?.Id);
            if (account is null || profile is null || !InScope(user, profile)) return RowError(row, "报名号不存在或不在数据范围内");
            // At most one pending profile_change instance per profile. The directory snapshot is
            // loaded once before the loop, so instances created by earlier rows in the same file are
            // tracked locally.
            if (pendingProfiles.Contains(profile.Id) || directory.Instances.Any(item => item.BusinessType == "profile_change" && item.BusinessId == profile.Id && item.Status == "pending")) return RowError(row, "该考生已有待审批资料流程");
            // The class must belong to the candidate's existing school; this import cannot move a
            // candidate to another school.
            var schoolClass = directory.Classes.FirstOrDefault(item => item.SchoolId == profile.SchoolId && item.Name == Clean(Text(row["className"]), 100));
            if (schoolClass is null) return RowError(row, "班级名称无效");
            // Required fields are checked after trimming, so a cell holding only spaces counts as
            // empty.
            if (new[] { "name", "gender", "idNumber", "phone" }.Any(key => Clean(Text(row[key]), 200).Length == 0)) return RowError(row, "姓名、性别、证件号码和手机号必填");
            // Region names come from the catalog and not from the sheet, so the name columns in
            // the file are ignored.
            var region = regionCatalog.Resolve(Text(row["provinceCode"]), Text(row["cityCode"]), Text(row["districtCode"]));
            if (region is null) return RowError(row, "省、市或区县代码无效，或上下级不匹配");
            // The stored profile data is deep-cloned so that fields not in the sheet are kept and
            // the snapshot object is not changed.
            var data = profile.Data.DeepClone().AsObject();
            data["name"] = Clean(Text(row["name"]), 50); data["gender"] = Clean(Text(row["gender"]), 10);
            data["idNumber"] = Clean(Text(row["idNumber"]), 40); data["phone"] = Clean(Text(row["phone"]), 30);
            data["email"] = Clean(Text(row["email"]), 100); data["nativePlace"] = Clean(Text(row["nativePlace"]), 100);
            data["provinceCode"] = region.ProvinceCode; data["provinceName"] = region.ProvinceName;
            data["cityCode"] = region.CityCode; data["cityName"] = region.CityName;
            data["districtCode"] = region.DistrictCode; data["districtName"] = region.DistrictName;
            data["address"] = Clean(Text(row["address"]), 200); data["classId"] = schoolClass.Id; data["grade"] = schoolClass.Name;
            data["ethnicity"] = Clean(Text(row["ethnicity"]), 30); data["birthDate"] = Clean(Text(row["birthDate"]), 20);
            data["postalCode"] = Clean(Text(row["postalCode"]), 20); data["guardianName"] = Clean(Text(row["guardianName"]), 50);
            data["guardianPhone"] = Clean(Text(row["guardianPhone"]), 30); data["profileCompleted"] = true;
            data["status"] = "pending"; data["reviewNote"] = "";
            // Resets any earlier review and marks the profile pending until the workflow
            // completes.
            data["reviewedAt"] = null; data["reviewerId"] = null; data["updatedAt"] = NowIso();
            // The workflow and first step are looked up per row, so a missing configuration fails
            // with 409 only when a row gets this far, after earlier rows have been saved.
            var workflow = directory.Workflows
                .FirstOrDefault(item => item.BusinessType == "profile_change" && item.Active);
            var step = workflow?.Steps.OrderBy(item => item.Position).FirstOrDefault();
            if (workflow is null || step is null) return Error(409, "该业务尚未配置审批流程");
            // Picks the least-loaded eligible admin. Load is pending instances in the snapshot
            // plus those assigned earlier in this file; ties go to fewer actions received, then
            // earlier CreatedAt, then Id. For example, if A has 2 pending and B has 1, the first
            // row goes to B, then both count 2 and the action count decides.
            var assignee = directory.Users
                .Where(item => item.Role == "admin" && item.Active && (item.AdminLevel ?? "super") == step.AdminLevel
                    && (step.AdminLevel == "super"
                        || (step.AdminLevel == "school" && item.SchoolId == profile.SchoolId)
                        || (step.AdminLevel == "class" && item.SchoolId == profile.SchoolId && item.ClassId == schoolClass.Id)))
                .OrderBy(item => directory.Instances.Count(instance => instance.Status == "pending" && instance.AssigneeId == item.Id) + assignedCounts.GetValueOrDefault(item.Id))
                .ThenBy(item => directory.Actions.Count(action => action.ToAssigneeId == item.Id))
                .ThenBy(item => item.CreatedAt, StringComparer.Ordinal)
                .ThenBy(item => item.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            // Returned as a 409 for the whole request, with the step name in the message.
            if (assignee is null) return Error(409, $"没有可承接“{step.Name}”的管理员");
            var now = NowIso();
            var instance = new CandidateWorkflowInstance(
                Uid("flow"),
                workflow.Id,
                "profile_change",
                profile.Id,
                "pending",
                1,
                assignee.Id,
                now,
                null
            );
            var action = new CandidateWorkflowAction(
                Uid("flow_action"),
                instance.Id,
                user.Id,
                "submit",
                "提交审批",
                null,
                assignee.Id,
                now
            );
            // Profile data, the instance and the submit action are passed together in one
            // repository call.
            await candidateWriteRepository.UpdateProfileAsync(
                data,
                Text(data["name"]),
                instance,
                action,
                cancellationToken
            );
            // Records the local state that the existing comment above relies on, together with the
            // assignee load used in later rows' ordering.
            pendingProfiles.Add(profile.Id);
            assignedCounts[assignee.Id] = assignedCounts.GetValueOrDefault(assignee.Id) + 1;
        }
        return Success(new JsonObject { ["ok"] = true, ["count"] = rows.Count });
    }

    /// <summary>
    /// Groups rows by center code, turns each group into one center with its rooms, and creates or
    /// updates it through centerService.
    /// </summary>
    private async Task<AdminEndpointResult> ImportCentersAsync(string token, AuthenticationUser user, IReadOnlyList<JsonObject> rows, CancellationToken cancellationToken) {
        if (Level(user) is not ("super" or "school")) return Error(403, "当前账号不能导入考点考场");
        var directory = await directoryLoader.LoadAsync(cancellationToken);
        var centers = await centerLoader.LoadAsync(cancellationToken);
        // Codes are trimmed, cut to 30 characters and upper-cased, so abc and ABC rows form one
        // center.
        var groups = rows.GroupBy(item => Clean(Text(item["centerCode"]), 30).ToUpperInvariant());
        var count = 0;
        foreach (var group in groups) {
            // The group's first row alone supplies the school and all center fields; differing
            // center values in later rows are ignored.
            var first = group.First();
            var school = directory.Schools.FirstOrDefault(item => item.Code.Equals(Text(first["schoolCode"]), StringComparison.OrdinalIgnoreCase) && (Level(user) == "super" || item.Id == user.SchoolId));
            if (school is null || group.Key.Length == 0) return RowError(first, "学校代码或考点代码无效");
            // Matches existing centers case-insensitively. A code owned by another school is
            // refused even for super admins.
            var existing = centers.Centers.FirstOrDefault(item => item.Code.Equals(group.Key, StringComparison.OrdinalIgnoreCase));
            if (existing is not null && existing.SchoolId != school.Id) return RowError(first, "考点代码已属于其他学校");
            // Each row in the group becomes one room. Room type labels are mapped back to codes,
            // and any status other than 停用 means active.
            var rooms = new JsonArray([.. group.Select(row => (JsonNode)new JsonObject {
                ["code"] = Text(row["roomCode"]), ["name"] = Text(row["roomName"]), ["building"] = Text(row["building"]),
                ["floor"] = Text(row["floor"]), ["capacity"] = Number(row["capacity"]), ["seatPlan"] = Text(row["seatPlan"]),
                ["roomType"] = RoomTypeCode(Text(row["roomType"])), ["status"] = Text(row["roomStatus"]) == "停用" ? "inactive" : "active",
                ["notes"] = Text(row["roomNotes"])
            })]);
            var body = new JsonObject {
                ["schoolId"] = school.Id, ["code"] = group.Key, ["name"] = Text(first["centerName"]),
                ["provinceCode"] = Text(first["provinceCode"]), ["cityCode"] = Text(first["cityCode"]),
                ["districtCode"] = Text(first["districtCode"]), ["address"] = Text(first["address"]),
                ["managerName"] = Text(first["managerName"]), ["managerPhone"] = Text(first["managerPhone"]),
                ["contact"] = Text(first["contact"]), ["emergencyPhone"] = Text(first["emergencyPhone"]),
                ["gateOpenTime"] = Text(first["gateOpenTime"]), ["transport"] = Text(first["transport"]),
                ["status"] = Text(first["centerStatus"]) == "停用" ? "inactive" : "active",
                ["notes"] = Text(first["centerNotes"]), ["rooms"] = rooms
            };
            var result = existing is null
                ? await centerService.CreateAsync(token, body, cancellationToken)
                : await centerService.UpdateAsync(token, existing.Id, body, cancellationToken);
            if (result.StatusCode is < 200 or >= 300) return RowError(first, Text(result.Body["message"]));
            count++;
        }
        // count is the number of centers saved, not rows, so it is smaller than the row count when
        // centers have several rooms.
        return Success(new JsonObject { ["ok"] = true, ["count"] = count });
    }

    /// <summary>
    /// Turns a session token into an active admin. An empty token, unknown session or missing user
    /// gives 401; a user who is not an admin, inactive or archived gives 403.
    /// </summary>
    private async Task<ResolvedAdmin> ResolveAsync(string token, CancellationToken cancellationToken) {
        if (token.Length == 0) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        var userId = await authenticationState.GetSessionUserIdAsync(token);
        if (userId is null) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        var user = await authenticationRepository.FindUserByIdAsync(userId, cancellationToken);
        return user is not null && user.Role == "admin" && user.Active && user.ArchivedAt is null
            ? new ResolvedAdmin(user, null)
            : ResolvedAdmin.Failed(Error(user is null ? 401 : 403, user is null ? "请先登录" : "当前账号无权执行此操作"));
    }

    /// <summary>
    /// Class-level admins can read only candidates, registrations, payments and results, which fall
    /// to the default arm.
    /// </summary>
    private static bool CanRead(AuthenticationUser user, string resource) => resource switch {
        "classes" or "class_admins" or "account_quotas" or "account_results" => Level(user) is "school" or "super",
        "centers" => Level(user) is "school" or "super",
        _ => true
    };

    /// <summary>
    /// Any level other than super or school is scoped to the admin's ClassId. A null SchoolId or
    /// ClassId denies every profile.
    /// </summary>
    private static bool InScope(AuthenticationUser user, OperationalProfile profile) => Level(user) switch {
        "super" => true,
        "school" => user.SchoolId is not null && profile.SchoolId == user.SchoolId,
        _ => user.ClassId is not null && profile.ClassId == user.ClassId
    };

    /// <summary>
    /// A missing admin level means super, so every check that uses Level grants full scope to such
    /// accounts.
    /// </summary>
    private static string Level(AuthenticationUser user) => user.AdminLevel ?? "super";

    /// <summary>
    /// Unknown codes pass through unchanged; RoomTypeCode does the reverse, so an unrecognized
    /// value survives a round trip.
    /// </summary>
    private static string RoomTypeName(string value) => value switch { "standard" => "标准考场", "computer" => "机考考场", "accessible" => "无障碍考场", "spare" => "备用考场", _ => value };
    private static string RoomTypeCode(string value) => value switch { "标准考场" => "standard", "机考考场" => "computer", "无障碍考场" => "accessible", "备用考场" => "spare", _ => value };

    /// <summary>
    /// Reads the row number from the parsed row's __row field and falls back to 0 when it is
    /// missing or not an integer.
    /// </summary>
    private static AdminEndpointResult RowError(JsonObject row, string message) => Error(400, $"Excel 第 {Integer(row["__row"], 0)} 行：{message}");
    private static AdminEndpointResult Success(JsonObject body) => new(200, body);
    private static AdminEndpointResult Error(int status, string message) => new(status, new JsonObject { ["ok"] = false, ["message"] = message });
    private static AdminDocumentResult DocumentError(AdminEndpointResult error) => new(error.StatusCode, null, null, null, error.Body);
    /// <summary>
    /// String values are returned as they are; other nodes use their JSON text, for example the
    /// number 12 becomes "12", and null becomes "".
    /// </summary>
    private static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node?.ToString() ?? "";
    /// <summary>
    /// Parses with the invariant culture and no thousands separators, so "1,5" gives 0 and not 1.5
    /// or 15.
    /// </summary>
    private static double Number(JsonNode? node) => double.TryParse(Text(node), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
    private static int Integer(JsonNode? node, int fallback = 0) => int.TryParse(Text(node), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    /// <summary>
    /// Trims, then keeps at most maximum characters. For example, "  abcdef " with 3 gives "abc".
    /// </summary>
    private static string Clean(string value, int maximum) => value.Trim()[..Math.Min(value.Trim().Length, maximum)];
    /// <summary>
    /// UTC time with milliseconds and a trailing Z, as used for updatedAt, audit and workflow
    /// timestamps.
    /// </summary>
    private static string NowIso() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    /// <summary>
    /// Ids take the form prefix_&lt;hex Unix milliseconds&gt;_&lt;8 hex digits from 4 random
    /// bytes&gt;.
    /// </summary>
    private static string Uid(string prefix) => $"{prefix}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds():x}_{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4))}";
    private static AdminAuditEntry Audit(AuthenticationUser user, string action, string detail) => new(Uid("log"), user.Id, action, detail, NowIso());
    /// <summary>
    /// Holds either the resolved user or an error; callers test Error first, and User is non-null
    /// whenever Error is null.
    /// </summary>
    private sealed record ResolvedAdmin(AuthenticationUser? User, AdminEndpointResult? Error) {
        public static ResolvedAdmin Failed(AdminEndpointResult error) => new(null, error);
    }
}
