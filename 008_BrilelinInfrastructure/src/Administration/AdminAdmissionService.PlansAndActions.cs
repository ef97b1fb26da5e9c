/*
 * Runs the super-administrator write paths for admission plans and the match and finalize
 * admission steps. Each public method first resolves the session through ResolveAsync and returns
 * that error unchanged if there is one. It then reads a data snapshot and builds new or updated
 * CandidateAdmissionRecord values with cloned JSON payloads. All records changed by one call go to
 * repository.SaveRecordsAsync together with a single audit entry. The setting record's Status
 * gates the round: match needs closed or supplementary, then sets school_review; finalize needs
 * school_review, then sets reporting.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Candidate;
using Admin = Brilelin.Application.Administration;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminAdmissionService : Admin.IAdminAdmissionService
{
    /// <summary>
    /// Creates or replaces one school's plan for an exam and approves it at once, filling the
    /// submitter and reviewer from the calling admin.
    /// </summary>
    public async Task<Admin.AdminEndpointResult> SavePlanAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, "只有超级管理员可以代招生学校上传计划", cancellationToken);
        if (resolved.Error is not null) return resolved.Error;
        var user = resolved.User;
        var data = await LoadAsync(cancellationToken);
        // The exam must not be archived; the school must be active and flagged as an admission
        // school.
        var exam = data.Operational.Exams.FirstOrDefault(item => item.Id == Clean(Text(body["examId"]), 64) && item.Data["archivedAt"] is null);
        var school = data.Directory.Schools.FirstOrDefault(item => item.Id == Clean(Text(body["schoolId"]), 64) && item.Active && item.IsAdmissionSchool);
        var categories = NormalizeCategories(body["categories"]);
        if (exam is null || school is null || categories.Count == 0) return Error(400, "请选择考试、招生学校并填写有效计划");

        var codes = categories.Select(item => Text(item["code"])).ToArray();
        // Category codes must be unique within the plan, compared ordinally, so codes differing
        // only in case count as distinct.
        if (codes.Distinct(StringComparer.Ordinal).Count() != codes.Length) return Error(400, "招生类别代码不能重复");
        if (categories.Any(item => !ValidSpecialty(Text(item["specialtyCategory"]), Text(item["specialtyType"])))) return Error(400, "特长生招生类别的大类与小类不对应");
        foreach (var category in categories)
        {
            // A category with no indicatorAllocations array is treated as empty and passes every
            // check below.
            var indicators = category["indicatorAllocations"] as JsonArray ?? [];
            var sources = indicators.Select(item => Text(item?["sourceSchoolId"])).ToArray();
            if (sources.Distinct(StringComparer.Ordinal).Count() != sources.Length) return Error(400, "同一招生类别不能重复分配同一生源校指标");
            // For example, a category quota of 10 with allocations of 4 and 7 sums to 11, which
            // exceeds 10 and gives 400.
            if (indicators.Sum(item => Number(item?["quota"])) > Number(category["quota"])) return Error(400, "指标分配合计不能超过类别计划人数");
            // Each allocation's source id must match an active source school in the directory.
            if (sources.Any(id => !data.Directory.Schools.Any(item => item.Id == id && item.Active && item.IsSourceSchool))) return Error(400, "指标分配中包含无效的生源学校");
        }

        var existing = Records(data, "plan", exam.Id).FirstOrDefault(item => item.SchoolId == school.Id);
        // Any placement at this school that is not withdrawn locks the plan, so the check runs
        // before anything is built.
        if (Records(data, "placement", exam.Id).Any(item => item.SchoolId == school.Id && item.Status != "withdrawn")) return Error(409, "已经产生投档记录，不能再修改该校本轮招生计划");
        var now = NowIso();
        // Cloning the existing payload keeps any extra fields. Categories, note and the review
        // fields below are always overwritten.
        var payload = existing?.Payload.DeepClone().AsObject() ?? [];
        payload["categories"] = new JsonArray(categories.Select(item => item.DeepClone()).ToArray());
        payload["note"] = Clean(Text(body["note"]), 500);
        payload["submittedBy"] = user.DisplayName;
        payload["reviewedBy"] = user.DisplayName;
        payload["reviewedAt"] = now;
        payload["reviewNote"] = "超级管理员代上传并审核通过";
        // Reusing the existing Id and CreatedAt makes a resave update the same record rather than
        // add a second plan.
        var plan = new CandidateAdmissionRecord(existing?.Id ?? Uid("plan"), "plan", exam.Id, user.Id, school.Id, "approved", payload, existing?.CreatedAt ?? now, now);
        await repository.SaveRecordsAsync(new[] { plan }, Audit(user, "代上传招生计划", $"{school.Name} · {Text(exam.Data["name"])}"), cancellationToken);
        // Returns 201 when a new plan was created and 200 when an existing one was replaced.
        return new Admin.AdminEndpointResult(existing is null ? 201 : 200, new JsonObject { ["ok"] = true, ["plan"] = RecordJson(plan) });
    }

    /// <summary>
    /// Changes only the status and review fields of an existing plan. The plan is looked up by id
    /// in the admission repository's snapshot.
    /// </summary>
    public async Task<Admin.AdminEndpointResult> ReviewPlanAsync(string sessionToken, string planId, JsonObject body, CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, "只有超级管理员可以审核招生计划", cancellationToken);
        if (resolved.Error is not null) return resolved.Error;
        var user = resolved.User;
        var snapshot = await admissionRepository.LoadAsync(cancellationToken);
        var plan = snapshot.Records.FirstOrDefault(item => item.Id == planId && item.Kind == "plan");
        if (plan is null) return Error(404, "招生计划不存在");
        var status = Text(body["status"]);
        // Only the two literal statuses are accepted; anything else, including a missing value,
        // gives 400.
        if (status is not ("approved" or "rejected")) return Error(400, "审核状态无效");
        var now = NowIso();
        var payload = plan.Payload.DeepClone().AsObject();
        payload["reviewNote"] = Clean(Text(body["reviewNote"]), 500);
        payload["reviewedBy"] = user.DisplayName;
        payload["reviewedAt"] = now;
        // The with expression builds a new record, so the snapshot's copy stays unchanged until
        // the save.
        plan = plan with { Status = status, UpdatedAt = now, Payload = payload };
        await repository.SaveRecordsAsync(new[] { plan }, Audit(user, status == "approved" ? "审核通过招生计划" : "退回招生计划", plan.Id), cancellationToken);
        return Success(new JsonObject { ["ok"] = true, ["plan"] = RecordJson(plan) });
    }

    /// <summary>
    /// Dispatches on action. match runs placement for the round; finalize issues results and opens
    /// reporting. supplementary is always refused here.
    /// </summary>
    public async Task<Admin.AdminEndpointResult> RunActionAsync(string sessionToken, string examId, string action, JsonObject body, CancellationToken cancellationToken)
    {
        const string AdminOnly = "只有超级管理员可以执行投档与录取操作";
        var resolved = await ResolveAsync(sessionToken, AdminOnly, cancellationToken);
        if (resolved.Error is not null) return resolved.Error;
        var user = resolved.User;
        var data = await LoadAsync(cancellationToken);
        var setting = Records(data, "setting", examId).FirstOrDefault();
        // The exam needs a setting record whose payload has enabled true. Without one the result
        // is 404 for every action.
        if (setting is null || !Boolean(setting.Payload["enabled"])) return Error(404, "该考试未开启志愿填报");

        if (action == "supplementary") return Error(409, "补录必须由招生学校提交报到情况和补录决定，再经超级管理员审批开启");
        if (action == "match")
        {
            if (setting.Status is not ("closed" or "supplementary")) return Error(409, "请先结束当前填报阶段再投档");
            // The setting and all new placements are saved in one call, so the status change and
            // the placements are stored together.
            var placements = BuildPlacements(data, setting);
            var payload = setting.Payload.DeepClone().AsObject();
            // The round defaults to 1 when the payload has none.
            payload["progress"] = $"第 {Integer(payload["round"], 1)} 轮投档完成，{placements.Count} 人已发送招生学校审核";
            setting = setting with { Status = "school_review", UpdatedAt = NowIso(), Payload = payload };
            await repository.SaveRecordsAsync([setting, .. placements], Audit(user, "执行分数优先志愿投档", $"{setting.ExamId} · {placements.Count} 人"), cancellationToken);
            return Success(new JsonObject { ["ok"] = true, ["setting"] = RecordJson(setting), ["placementCount"] = placements.Count });
        }
        if (action != "finalize") return Error(404, "录取操作不存在");
        if (setting.Status != "school_review") return Error(409, "只有招生学校审核阶段可以签发录取通知书并开启报到");
        var placementsForExam = Records(data, "placement", examId).ToArray();
        // Finalize waits until no placement is still under school review or awaiting a withdrawal
        // decision.
        if (placementsForExam.Any(item => item.Status is "school_review" or "withdrawal_pending")) return Error(409, "仍有招生学校审核或退档申请未处理");
        var now = NowIso();
        var round = Integer(setting.Payload["round"], 1);
        // Each admitted placement becomes final and is stamped with the current round. The list
        // then passes through AssignNoticeNumbers, and its result is what the later steps use.
        var admitted = AssignNoticeNumbers(data, placementsForExam.Where(item => item.Status == "admitted")
            .Select(item => { var value = item.Payload.DeepClone().AsObject(); value["finalizedRound"] = round; return item with { Status = "final", UpdatedAt = now, Payload = value }; }).ToArray());
        // One unread notification goes to each finalized candidate. The school name falls back to
        // a generic label when the school is not found.
        var notifications = admitted.Select(item => new CandidateAdmissionRecord(Uid("notification"), "notification", examId, item.UserId, item.SchoolId, "unread", new JsonObject
        {
            ["title"] = "录取结果通知",
            ["message"] = "你已被" + (School(data, item.SchoolId)?.Name ?? "招生学校") + "录取",
            ["placementId"] = item.Id
        }, now, now)).ToArray();
        // Builds one reporting record per approved plan, even for a school with no newly admitted
        // candidates, in which case rows may be empty.
        var reporting = Records(data, "plan", examId).Where(item => item.Status == "approved").Select(plan =>
        {
            var existing = ReportingRecord(data, examId, plan.SchoolId, round);
            var rows = existing?.Payload["rows"]?.DeepClone().AsArray() ?? [];
            // Existing rows are kept and matched by placementId. If rows hold placement A and A
            // and B are admitted, only B is added as pending.
            var known = rows.Select(item => Text(item?["placementId"])).ToHashSet(StringComparer.Ordinal);
            foreach (var item in admitted.Where(item => item.SchoolId == plan.SchoolId && !known.Contains(item.Id)))
                rows.Add(new JsonObject { ["placementId"] = item.Id, ["status"] = "pending", ["note"] = "", ["updatedAt"] = now, ["source"] = "system" });
            // Reporting records are stored as kind notification with no user. The payload type
            // admission_reporting tells them apart.
            return new CandidateAdmissionRecord(existing?.Id ?? Uid("admission_reporting"), "notification", examId, null, plan.SchoolId, "draft", new JsonObject
            {
                ["type"] = "admission_reporting", ["round"] = round, ["rows"] = rows, ["openedAt"] = now, ["openedBy"] = user.DisplayName
            }, existing?.CreatedAt ?? now, now);
        }).ToArray();

        var publicRows = PublicAdmissionRows(data, admitted, round);
        // The round's public list is a user-less notification found by type and round; if one
        // exists, it is updated in place.
        var existingPublication = Records(data, "notification", examId).FirstOrDefault(item =>
            item.UserId is null && Text(item.Payload["type"]) == "admission_round_publication" && Integer(item.Payload["round"], 1) == round);
        var publicationPayload = existingPublication?.Payload.DeepClone().AsObject() ?? [];
        publicationPayload["type"] = "admission_round_publication";
        publicationPayload["round"] = round;
        publicationPayload["publishedAt"] = now;
        publicationPayload["publishedBy"] = user.DisplayName;
        // The rows are replaced whole each time, while other fields of an earlier publication
        // payload are kept.
        publicationPayload["rows"] = publicRows;
        var publication = new CandidateAdmissionRecord(existingPublication?.Id ?? Uid("admission_round_publication"), "notification",
            examId, null, null, "published", publicationPayload, existingPublication?.CreatedAt ?? now, now);

        var settingPayload = setting.Payload.DeepClone().AsObject();
        settingPayload["roundPublishedAt"] = now;
        settingPayload["progress"] = $"第 {round} 轮录取结束，{admitted.Count} 名考生已签发通知书，录取名单已公示，招生学校正在登记报到";
        // Moving the setting to reporting means a second finalize for the same round fails the
        // school_review check above.
        setting = setting with { Status = "reporting", UpdatedAt = now, Payload = settingPayload };
        // The setting, final placements, notifications, reporting records and publication are
        // saved in a single call with one audit entry.
        await repository.SaveRecordsAsync([setting, .. admitted, .. notifications, .. reporting, publication],
            Audit(user, "签发录取通知书并公示本轮录取名单", $"{examId} · 第 {round} 轮 · {admitted.Count} 人"), cancellationToken);
        return Success(new JsonObject { ["ok"] = true, ["admittedCount"] = admitted.Count, ["reportingSchoolCount"] = reporting.Length, ["publicationId"] = publication.Id });
    }
}
