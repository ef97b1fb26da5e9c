/*
 * Implements the admission-school endpoints for one exam. A school can read and submit its
 * enrollment plan. It can record how candidates report, either by manual draft rows or by scanning
 * the QR code on an admission notice. It can then submit the full reporting batch and decide
 * whether to ask for supplementary admission. Each endpoint first resolves the caller from the
 * session token through ResolveAdmissionSchoolAsync, ResolveReportingAsync or
 * ResolveScanTargetAsync, and returns that error unchanged when there is one. Every write goes
 * through repository.SaveRecordsAsync with an audit entry. The response is then built from the
 * already loaded data, with the saved record swapped in by ReplaceRecord, so no reload is needed.
 * The reporting record status is set to "submitted" on submit and to "pending_approval" on
 * decision.
 */
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Candidate;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminAdmissionService : IAdminAdmissionService
{
    /// <summary>获取本录取学校自己的招生计划、考试和生源校目录。</summary>
    public async Task<AdminEndpointResult> GetAdmissionSchoolPlansAsync(
        string? sessionToken,
        CancellationToken cancellationToken)
    {
        var context = await ResolveAdmissionSchoolAsync(sessionToken, cancellationToken);
        if (context.Error is not null) return context.Error;

        var data = await LoadAsync(cancellationToken);
        // A valid session is not enough: the account must also map to a school in the loaded data,
        // otherwise the request gets 403.
        var school = AdmissionSchool(data, context.User);
        if (school is null) return Error(403, "招生学校账号未绑定有效学校");
        // Only this school's plans are listed, across every exam. Each one is enriched with
        // remaining quota per category and with progress, both computed from the whole data set.
        var plans = Records(data, "plan").Where(item => item.SchoolId == school.Id)
            .Select(item =>
            {
                var json = RecordJson(item);
                json["remainingCategories"] = RemainingPlanQuota(data, item);
                json["progress"] = PlanProgress(data, item);
                return (JsonNode)json;
            })
            .ToArray();
        // Exam data is deep-cloned because a JsonNode can have only one parent, so adding the
        // stored node to a new JsonArray would fail. Exams with a non-null archivedAt are left
        // out. Source schools must be both active and flagged as source schools.
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["school"] = SchoolJson(school),
            ["plans"] = new JsonArray(plans),
            ["exams"] = new JsonArray(data.Operational.Exams.Where(item => item.Data["archivedAt"] is null).Select(item => item.Data.DeepClone()).ToArray()),
            ["sourceSchools"] = new JsonArray(data.Directory.Schools.Where(item => item.Active && item.IsSourceSchool).Select(item => (JsonNode?)SchoolJson(item)).ToArray())
        });
    }

    /// <summary>保存录取学校自己的班级指标分配。</summary>
    public async Task<AdminEndpointResult> SaveAdmissionSchoolPlanAsync(
        string? sessionToken,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var context = await ResolveAdmissionSchoolAsync(sessionToken, cancellationToken);
        if (context.Error is not null) return context.Error;
        var user = context.User;
        var data = await LoadAsync(cancellationToken);
        var school = AdmissionSchool(data, user);
        if (school is null) return Error(403, "招生学校账号未绑定有效学校");
        var examId = Clean(Text(body["examId"]), 64);
        // An archived exam gets the same 404 as a missing one, so plans cannot be submitted
        // against it.
        var exam = data.Operational.Exams.FirstOrDefault(item => item.Id == examId && item.Data["archivedAt"] is null);
        if (exam is null) return Error(404, "考试不存在或已经归档");
        var categories = NormalizeCategories(body["categories"]);
        if (categories.Count == 0) return Error(400, "请至少填写一个有效招生类别和计划人数");
        // Category codes are compared ordinally, so "A" and "a" count as different codes. Any
        // repeated code rejects the whole request.
        if (categories.Select(item => Text(item["code"])).Distinct(StringComparer.Ordinal).Count() != categories.Count)
            return Error(400, "招生类别代码不能重复");
        if (categories.Any(item => !ValidSpecialty(Text(item["specialtyCategory"]), Text(item["specialtyType"]))))
            return Error(400, "特长生招生类别的大类与小类不对应");
        foreach (var category in categories)
        {
            // A missing or non-array indicatorAllocations is treated as empty, and entries that
            // are not objects are ignored.
            var allocations = (category["indicatorAllocations"] as JsonArray ?? []).OfType<JsonObject>().ToArray();
            // Within one category each source school may be allocated only once. The same school
            // may still appear in several categories.
            if (allocations.Select(item => Text(item["sourceSchoolId"])).Distinct(StringComparer.Ordinal).Count() != allocations.Length)
                return Error(400, "同一招生类别不能重复分配同一生源校指标");
            // The allocations may add up to exactly the category quota but not more. For example,
            // quota 10 with allocations 4 and 5 (sum 9) passes, while 4 and 7 (sum 11) returns
            // 400.
            var assigned = allocations.Sum(item => Number(item["quota"]));
            if (assigned > Number(category["quota"]))
                return Error(400, "指标分配合计不能超过该类别计划人数");
            // Allocations must use the same active source-school filter as the listing endpoint,
            // so a school hidden there cannot receive quota.
            if (allocations.Any(item => !data.Directory.Schools.Any(schoolItem => schoolItem.Id == Text(item["sourceSchoolId"]) && schoolItem.Active && schoolItem.IsSourceSchool)))
                return Error(400, "指标分配中包含无效的生源学校");
        }

        // The first plan of this school for this exam is updated in place: its Id, original UserId
        // and CreatedAt are kept.
        var existing = Records(data, "plan", exam.Id).FirstOrDefault(item => item.SchoolId == school.Id);
        // Approved plans return 409. Any other existing status is overwritten by the new
        // submission.
        if (existing?.Status == "approved") return Error(409, "已审核通过的招生计划只能由超级管理员调整");
        var now = NowIso();
        // Every save resets the status to "pending" and clears reviewNote, so a resubmitted plan
        // goes back through review.
        var plan = new CandidateAdmissionRecord(
            existing?.Id ?? Uid("plan"), "plan", exam.Id, existing?.UserId ?? user.Id, school.Id, "pending",
            new JsonObject
            {
                ["categories"] = new JsonArray(categories.Select(item => (JsonNode)item).ToArray()),
                ["note"] = Clean(Text(body["note"]), 500),
                ["submittedBy"] = user.DisplayName,
                ["reviewNote"] = ""
            },
            existing?.CreatedAt ?? now, now);
        await repository.SaveRecordsAsync([plan], Audit(user, "提交招生计划", school.Name + " · " + Text(exam.Data["name"])), cancellationToken);
        // 201 signals that a new plan was created, and 200 that an existing one was replaced.
        return new AdminEndpointResult(
            existing is null ? 201 : 200,
            new JsonObject { ["ok"] = true, ["plan"] = RecordJson(plan) });
    }

    /// <summary>录取学校保存考生线下报到情况草稿，不改变审核工作流状态。</summary>
    public async Task<AdminEndpointResult> SaveAdmissionSchoolReportingDraftAsync(
        string? sessionToken,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveReportingAsync(sessionToken, Text(body["examId"]), cancellationToken);
        if (resolved.Error is not null) return resolved.Error;
        // Builds the set of placement IDs that the current plan and record expose. Only these may
        // be written, so rows for other schools or exams are rejected.
        var available = ReportingRows(resolved.Data, resolved.Plan, resolved.Record)
            .Select(item => Text(item["placementId"])).ToHashSet(StringComparer.Ordinal);
        var now = NowIso();
        // A missing or non-array rows value yields no updates, which is then rejected. Every row
        // gets the same timestamp and the source "manual".
        var updates = (body["rows"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(item => new JsonObject
            {
                ["placementId"] = Clean(Text(item["placementId"]), 64),
                ["status"] = Clean(Text(item["status"]), 30),
                ["note"] = Clean(Text(item["note"]), 300),
                ["updatedAt"] = now,
                ["source"] = "manual"
            }).ToArray();
        // Validation is all-or-nothing: a single unknown placement or an invalid status rejects
        // the request before anything is saved.
        if (updates.Length == 0 || updates.Any(item =>
                !available.Contains(Text(item["placementId"])) ||
                Text(item["status"]) is not ("pending" or "reported" or "not_reported")))
            return Error(400, "报到暂存数据无效");

        // New rows are merged into the existing rows by placement ID. Rows not in the request keep
        // their earlier state, and if an ID appears twice in the request the later entry wins.
        var map = ReportingRowMap(resolved.Record);
        foreach (var update in updates) map[Text(update["placementId"])] = update;
        // The stored row set and a "draft" marker are passed to UpdateReportingRecord, together
        // with the saver's name and the time.
        var record = UpdateReportingRecord(
            resolved.Record, "draft", map.Values, resolved.User.DisplayName, now,
            ("savedAt", JsonValue.Create(now)!),
            ("savedBy", JsonValue.Create(resolved.User.DisplayName)!));
        await repository.SaveRecordsAsync(
            [record],
            Audit(resolved.User, "暂存考生报到状态", $"{resolved.School.Name} · {updates.Length} 人"),
            cancellationToken);
        // The saved record replaces the old one in the loaded data, so the batch summary reflects
        // this write.
        var data = ReplaceRecord(resolved.Data, record);
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["batch"] = ReportingBatch(data, resolved.Plan, record)
        });
    }

    /// <summary>录取学校预览录取通知书二维码对应的考生报到记录。</summary>
    public async Task<AdminEndpointResult> PreviewAdmissionSchoolReportingScanAsync(
        string? sessionToken,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var target = await ResolveScanTargetAsync(sessionToken, Text(body["code"]), cancellationToken);
        if (target.Error is not null) return target.Error;
        var requestedExam = Text(body["examId"]);
        // The exam ID in the body is optional. When it is given, it must match the exam of the
        // scanned placement after cleaning.
        if (requestedExam is not null && requestedExam.Length > 0 && Clean(requestedExam, 64) != target.Placement.ExamId)
            return Error(400, "二维码不属于当前考试报到批次");
        // Preview only reads: it returns the scanned candidate's current row without saving
        // anything.
        var row = ReportingRows(target.Data, target.Plan, target.Record)
            .First(item => Text(item["placementId"]) == target.Placement.Id);
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["code"] = target.Code,
            ["examId"] = target.Placement.ExamId,
            ["row"] = row
        });
    }

    /// <summary>扫码确认后自动写入报到暂存；缺考时也可记录“未报到”，提交前仍由学校复核。</summary>
    public async Task<AdminEndpointResult> SaveAdmissionSchoolReportingScanAsync(
        string? sessionToken,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var target = await ResolveScanTargetAsync(sessionToken, Text(body["code"]), cancellationToken);
        if (target.Error is not null) return target.Error;
        var requestedExam = Text(body["examId"]);
        if (requestedExam is not null && requestedExam.Length > 0 && Clean(requestedExam, 64) != target.Placement.ExamId)
            return Error(400, "二维码不属于当前考试报到批次");
        var status = Clean(Text(body["status"]), 30);
        // The same three statuses as manual drafts are accepted, so a scan can also mark a
        // candidate as absent or leave them pending.
        if (status is not ("reported" or "not_reported" or "pending"))
            return Error(400, "请选择有效的报到确认状态");
        var now = NowIso();
        var defaultNote = status switch
        {
            "reported" => "扫描录取通知书二维码确认报到",
            "not_reported" => "扫描录取通知书二维码确认未报到",
            _ => "扫描录取通知书二维码后暂待确认"
        };
        // A blank note falls back to the default text for the chosen status. For example,
        // "not_reported" with no note stores the "confirmed not reported" scan message.
        var note = Clean(Text(body["note"]), 300);
        var map = ReportingRowMap(target.Record);
        // Only the scanned placement's row is replaced, and it is tagged with the source "qr_scan"
        // so it can be told apart from manual edits.
        map[target.Placement.Id] = new JsonObject
        {
            ["placementId"] = target.Placement.Id,
            ["status"] = status,
            ["note"] = note is { Length: > 0 } ? note : defaultNote,
            ["updatedAt"] = now,
            ["source"] = "qr_scan"
        };
        var record = UpdateReportingRecord(
            target.Record, "draft", map.Values, target.User.DisplayName, now,
            ("savedAt", JsonValue.Create(now)!),
            ("savedBy", JsonValue.Create(target.User.DisplayName)!));
        await repository.SaveRecordsAsync(
            [record],
            Audit(target.User, "扫码确认并暂存考生报到", target.School.Name + " · " + (Text(target.Placement.Payload["noticeNumber"]) is { Length: > 0 } number ? number : target.Placement.Id) + " · " + ReportingCode(status)),
            cancellationToken);
        var data = ReplaceRecord(target.Data, record);
        // Both the updated row and the whole batch are returned, so the scanner can show the
        // single result and the overall totals.
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["row"] = ReportingRows(data, target.Plan, record).First(item => Text(item["placementId"]) == target.Placement.Id),
            ["batch"] = ReportingBatch(data, target.Plan, record)
        });
    }

    /// <summary>提交全部考生的报到状态。</summary>
    public async Task<AdminEndpointResult> SubmitAdmissionSchoolReportingAsync(
        string? sessionToken,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveReportingAsync(sessionToken, Text(body["examId"]), cancellationToken);
        if (resolved.Error is not null) return resolved.Error;
        var rows = ReportingRows(resolved.Data, resolved.Plan, resolved.Record);
        var pending = rows.Count(item => Text(item["status"]) == "pending");
        // Submission is blocked while any row is still "pending". For example, 2 pending rows give
        // 409 with the count 2 in the message.
        if (pending > 0) return Error(409, $"仍有 {pending} 名考生待确认，请全部标记后提交");
        var now = NowIso();
        // The payload is deep-cloned before it is changed, so the loaded record's JSON is left
        // untouched. The "with" expression copies all other fields.
        var payload = resolved.Record.Payload.DeepClone().AsObject();
        payload["submittedAt"] = now;
        payload["submittedBy"] = resolved.User.DisplayName;
        var record = resolved.Record with { Status = "submitted", UpdatedAt = now, Payload = payload };
        await repository.SaveRecordsAsync(
            [record],
            Audit(resolved.User, "提交考生报到情况", $"{resolved.School.Name} · {rows.Length} 人"),
            cancellationToken);
        var data = ReplaceRecord(resolved.Data, record);
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["batch"] = ReportingBatch(data, resolved.Plan, record)
        });
    }

    /// <summary>录取学校提交补录申请或不补录决定，提交后等待审批。</summary>
    public async Task<AdminEndpointResult> SaveAdmissionSchoolReportingDecisionAsync(
        string? sessionToken,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        // The extra "submitted" argument is passed to ResolveReportingAsync for the decision step.
        var resolved = await ResolveReportingAsync(sessionToken, Text(body["examId"]), cancellationToken, "submitted");
        if (resolved.Error is not null) return resolved.Error;
        var progress = PlanProgress(resolved.Data, resolved.Plan);
        // The gap is read from the computed plan progress, and a missing value counts as 0.
        var gap = Integer(progress["reportingGap"], 0);
        // A supplement is recorded only when the flag passes ExactlyTrue and there is a gap. With
        // a gap of 0, a supplement request is stored as "no_supplement".
        var supplement = ExactlyTrue(body["supplement"]) && gap > 0;
        var note = Clean(Text(body["decisionNote"]), 500);
        // A supplement needs a note of at least 4 characters. A no-supplement decision may leave
        // the note blank.
        if (supplement && note.Length < 4) return Error(400, "申请补录时请填写至少 4 个字的补录说明");
        var now = NowIso();
        var payload = resolved.Record.Payload.DeepClone().AsObject();
        payload["supplementDecision"] = supplement ? "supplement" : "no_supplement";
        // A blank note gets a default that depends on the gap: with a gap it says the school chose
        // not to supplement, and with no gap it says the plan is complete.
        payload["decisionNote"] = note.Length > 0 ? note : gap > 0 ? "经学校研究决定，本轮不进行补录。" : "本校招生计划已完成。";
        payload["decisionSubmittedAt"] = now;
        payload["decisionSubmittedBy"] = resolved.User.DisplayName;
        // A copy of the progress statistics is stored with the decision, so later changes to
        // progress do not alter what was submitted.
        payload["statistics"] = progress.DeepClone();
        // The status moves to "pending_approval", and the audit action name records whether this
        // was a supplement request or a no-supplement decision.
        var record = resolved.Record with { Status = "pending_approval", UpdatedAt = now, Payload = payload };
        await repository.SaveRecordsAsync(
            [record],
            Audit(resolved.User, supplement ? "提交补录申请" : "提交不补录决定", $"{resolved.School.Name} · 缺额 {gap} 人"),
            cancellationToken);
        var data = ReplaceRecord(resolved.Data, record);
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["batch"] = ReportingBatch(data, resolved.Plan, record)
        });
    }
}
