/*
 * Handles super-admin reviews of school reporting and supplement decisions and of withdrawal
 * requests, plus a school's confirmation of candidates' indicator qualifications. Each entry point
 * resolves the session, loads a snapshot of the admission data, and finds the target record. It
 * then builds changed copies with `with` and deep-cloned payloads, and saves them in one
 * SaveRecordsAsync call together with an audit entry. Before saving, the reporting review and the
 * qualification save lay their changes over an in-memory copy of the snapshot. Derived checks then
 * see the new state: plan statistics, whether the round is finished, and whether the school's
 * qualification list is complete.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Candidate;


namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminAdmissionService : IAdminAdmissionService
{
    /// <summary>
    /// Approves or rejects one school's reporting decision for a round. Approval may forfeit
    /// unreported placements. If this was the last decision pending for the round, approval also
    /// moves the exam setting into a supplementary round or to completion.
    /// </summary>
    public async Task<AdminEndpointResult> ReviewReportingAsync(
        string sessionToken,
        string recordId,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(
            sessionToken,
            "只有超级管理员可以审批学校报到与补录决定",
            cancellationToken);
        if (resolved.Error is not null) return resolved.Error;
        var admin = resolved.User;
        var data = await LoadAsync(cancellationToken);
        // Only unaddressed notifications (UserId null) whose payload type is admission_reporting
        // qualify. A matching record in any other status gets the same 404 as a missing one.
        var record = Records(data, "notification").FirstOrDefault(item =>
            item.Id == recordId &&
            item.UserId is null &&
            Text(item.Payload["type"]) == "admission_reporting");
        if (record is null || record.Status != "pending_approval") return Error(404, "待审批的报到与补录决定不存在");
        var now = NowIso();
        // The payload is cloned, so the record still in `data` keeps its old payload until it is
        // replaced in the overlays below.
        var payload = record.Payload.DeepClone()!.AsObject();
        var note = Clean(Text(body["approvalNote"]), 500);
        // Unless ExactlyTrue accepts body["approved"], the request is a rejection. A rejection
        // saves only this record, leaving placements and the exam setting untouched.
        if (!ExactlyTrue(body["approved"]))
        {
            payload["approvalNote"] = note;
            payload["rejectedAt"] = now;
            payload["rejectedBy"] = admin.DisplayName;
            record = record with { Status = "rejected", UpdatedAt = now, Payload = payload };
            await repository.SaveRecordsAsync([record], Audit(
                admin,
                "退回报到与补录决定",
                $"{record.SchoolId} · 第 {Integer(payload["round"], 1)} 轮"),
                cancellationToken);
            return Success(new JsonObject { ["ok"] = true, ["record"] = RecordJson(record) });
        }
        var supplementing = Text(payload["supplementDecision"]) == "supplement";
        var end = Clean(Text(body["preferenceEnd"]), 35);
        // The deadline matters only for a supplement decision. It must parse and lie in the
        // future. A no-supplement approval ignores preferenceEnd entirely.
        if (supplementing && (!TryDate(end, out var endAt) || endAt <= DateTimeOffset.UtcNow))
            return Error(400, "批准补录时必须设置晚于当前时间的补录志愿截止时间");
        payload["approvalNote"] = note;
        payload["approvedAt"] = now;
        payload["approvedBy"] = admin.DisplayName;
        // An empty string is stored for no-supplement decisions, so the carried-deadline search
        // below skips them.
        payload["approvedPreferenceEnd"] = supplementing ? end : "";
        record = record with { Status = "approved", UpdatedAt = now, Payload = payload };
        // A school with no plan record gets EmptyPlan, so statistics can still be computed.
        var plan = Records(data, "plan", record.ExamId).FirstOrDefault(item => item.SchoolId == record.SchoolId) ??
            EmptyPlan(record.ExamId, record.SchoolId);
        // This overlay swaps in the approved record, so PlanProgress counts this decision as
        // approved rather than pending.
        var planData = data with
        {
            Admission = data.Admission with
            {
                Records = data.Admission.Records.Select(item =>
                    item.Id == record.Id ? record : item).ToArray(),
            },
        };
        payload["statistics"] = PlanProgress(planData, plan);
        record = record with { Payload = payload };
        var changed = new List<CandidateAdmissionRecord>();
        if (supplementing)
        {
            // A missing rows array yields an empty set, so nothing is forfeited.
            var rows = payload["rows"] as JsonArray ?? new JsonArray();
            var notReported = rows.Where(item => Text(item?["status"]) == "not_reported")
                .Select(item => Text(item?["placementId"])).ToHashSet(StringComparer.Ordinal);
            // Only this school's final placements for the exam that the rows list as not_reported
            // become forfeited. Other placements keep their status.
            foreach (var item in Records(data, "placement", record.ExamId)
                .Where(item => item.SchoolId == record.SchoolId && item.Status == "final" && notReported.Contains(item.Id)))
            {
                var forfeited = item.Payload.DeepClone()!.AsObject();
                forfeited["forfeitedAt"] = now;
                forfeited["forfeitedReason"] = "未按规定完成报到，学校补录申请已获批准";
                changed.Add(item with { Status = "forfeited", UpdatedAt = now, Payload = forfeited });
            }
        }
        // The approved record and each forfeited placement are keyed by Id, so nextData replaces
        // them in place and keeps the record count unchanged.
        var replacements = new Dictionary<string, CandidateAdmissionRecord>(StringComparer.Ordinal)
        {
            [record.Id] = record,
        };
        foreach (var item in changed) replacements[item.Id] = item;
        var nextData = data with
        {
            Admission = data.Admission with
            {
                Records = data.Admission.Records.Select(item =>
                    replacements.GetValueOrDefault(item.Id) ?? item).ToArray(),
            },
        };
        var setting = Records(nextData, "setting", record.ExamId).FirstOrDefault();
        // The round defaults to 1 when the payload lacks it.
        var round = Integer(payload["round"], 1);
        var approvedPlans = Records(nextData, "plan", record.ExamId)
            .Where(item => item.Status == "approved").ToArray();
        // For each approved plan, this looks up that school's reporting record for the same round.
        // A school with no record yields null, which keeps allApproved false.
        var allReported = approvedPlans.Select(plan => ReportingRecord(nextData, record.ExamId, plan.SchoolId, round)).ToArray();
        // With no approved plans at all, allApproved is false and the exam setting is left as it
        // is.
        var allApproved = allReported.Length > 0 && allReported.All(item => item?.Status == "approved");
        List<CandidateAdmissionRecord> saved = [record, .. changed];
        var completed = false;
        if (allApproved && setting is not null)
        {
            var settingPayload = setting.Payload.DeepClone()!.AsObject();
            // If any school in the round chose to supplement, the exam opens another round.
            // Otherwise admission is completed.
            var acceptedSupplements = allReported.Where(item => Text(item?.Payload["supplementDecision"]) == "supplement").ToArray();
            if (acceptedSupplements.Length > 0)
            {
                // Takes the non-empty approved deadline that sorts last by ordinal string
                // comparison. When there is none, it falls back to this request's end, which may
                // be empty.
                var carriedEnd = acceptedSupplements.Select(item => Text(item?.Payload["approvedPreferenceEnd"]))
                    .Where(value => value.Length > 0)
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .LastOrDefault() ?? end;
                // For example, approving the last decision of round 1 moves the setting to round
                // 2. Preference filling for round 2 starts now.
                settingPayload["round"] = round + 1;
                settingPayload["preferenceStart"] = now;
                settingPayload["preferenceEnd"] = carriedEnd;
                settingPayload["progress"] = $"第 {round + 1} 轮补录志愿填报进行中，截止 {SupplementDeadline(carriedEnd)}";
                setting = setting with { Status = "supplementary", UpdatedAt = now, Payload = settingPayload };
            }
            else
            {
                settingPayload["completedAt"] = now;
                settingPayload["progress"] = "全部招生学校报到情况与补录决定已审批，录取工作完成";
                setting = setting with { Status = "completed", UpdatedAt = now, Payload = settingPayload };
                // An existing cutoff publication keeps its Id, UserId, CreatedAt and other payload
                // fields. Only publishedAt and rows are refreshed. Without one, a new record is
                // created under this admin.
                var cutoff = Records(nextData, "cutoff_publication", record.ExamId).FirstOrDefault();
                var publication = cutoff?.Payload.DeepClone()!.AsObject() ?? new JsonObject();
                publication["publishedAt"] = now;
                publication["rows"] = AdmissionCutoffRows(nextData, record.ExamId);
                saved.Add(new CandidateAdmissionRecord(
                    cutoff?.Id ?? Uid("cutoff_publication"),
                    "cutoff_publication",
                    record.ExamId,
                    cutoff?.UserId ?? admin.Id,
                    null,
                    "published",
                    publication,
                    cutoff?.CreatedAt ?? now,
                    now));
                completed = true;
            }
            saved.Add(setting);
        }
        // The record, forfeited placements, setting and publication are written in a single call
        // with one audit entry.
        await repository.SaveRecordsAsync(
            saved,
            Audit(admin, supplementing ? "批准补录申请并公开报到情况" : "批准不补录决定并公开报到情况", $"{record.SchoolId} · 第 {round} 轮"),
            cancellationToken);
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["record"] = RecordJson(record),
            ["forfeitedCount"] = changed.Count,
            ["phase"] = setting?.Status,
            ["completed"] = completed,
        });
    }
    /// <summary>
    /// Settles a pending withdrawal. Approval marks the placement withdrawn, and anything else
    /// returns it to admitted. This review reads only the admission repository, not the combined
    /// snapshot.
    /// </summary>
    public async Task<AdminEndpointResult> ReviewWithdrawalAsync(
        string sessionToken,
        string placementId,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(
            sessionToken,
            "只有超级管理员可以审核退档",
            cancellationToken);
        if (resolved.Error is not null) return resolved.Error;
        var admin = resolved.User;
        var candidateData = await admissionRepository.LoadAsync(cancellationToken);
        var placement = candidateData.Records.FirstOrDefault(item =>
            item.Id == placementId && item.Kind == "placement" &&
            item.Status == "withdrawal_pending");
        if (placement is null) return Error(404, "待审核退档申请不存在");
        var payload = placement.Payload.DeepClone()!.AsObject();
        payload["withdrawalReviewNote"] = Clean(Text(body["reviewNote"]), 500);
        placement = placement with
        {
            Status = ExactlyTrue(body["approved"]) ? "withdrawn" : "admitted",
            UpdatedAt = NowIso(),
            Payload = payload,
        };
        await repository.SaveRecordsAsync([placement],
            Audit(admin, placement.Status == "withdrawn" ? "批准退档" : "驳回退档", placement.Id),
            cancellationToken);
        return Success(new JsonObject { ["ok"] = true, ["placement"] = RecordJson(placement) });
    }
    /// <summary>
    /// Shared by single and bulk qualification confirmation. The bulk flag changes only the error
    /// texts, the 403-versus-404 code, the audit wording and the response shape.
    /// </summary>
    private async Task<AdminEndpointResult> SaveQualificationsCoreAsync(
        string sessionToken,
        string examId,
        IReadOnlyList<string> userIds,
        JsonObject body,
        bool bulk,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveSchoolAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null) return resolved.Error;
        // eligible must be a JSON boolean. A string or number gives a 400 before any data is
        // loaded.
        if (body["eligible"] is not JsonValue flag || !flag.TryGetValue<bool>(out var eligible))
            return Error(400, bulk ? "请选择批量设置为有资格或无资格" : "请选择有或无指标分配资格");
        var admin = resolved.User;
        var data = await LoadAsync(cancellationToken);
        var setting = Records(data, "setting", examId).FirstOrDefault();
        if (setting is null || !Boolean(setting.Payload["enabled"])) return Error(404, "该考试未启用志愿填报");
        // Each requested id must map to a completed profile in the admin's own school. A single
        // miss fails the whole batch, and nothing is saved.
        var profiles = userIds.Select(id => data.Operational.Profiles.FirstOrDefault(item =>
            item.UserId == id && item.SchoolId == admin.SchoolId && Boolean(item.Data["profileCompleted"]))).ToArray();
        // Each profile also needs an active candidate account in the directory.
        if (profiles.Any(item => item is null) || profiles.Any(profile => !data.Directory.Users.Any(account =>
            account.Id == profile!.UserId && account.Role == "candidate" && account.Active)))
            return Error(bulk ? 403 : 404, bulk ? "批量名单中包含不属于本校的有效考生" : "本校有效考生不存在");
        var now = NowIso();
        var qualifications = profiles.Select(profile =>
        {
            // An existing qualification keeps its Id and CreatedAt, so the new record replaces it
            // rather than adding a second one.
            var old = Records(data, "indicator_qualification", examId)
                .FirstOrDefault(item => item.UserId == profile!.UserId);
            return new CandidateAdmissionRecord(
                old?.Id ?? Uid("indicator_qualification"),
                "indicator_qualification",
                examId,
                profile!.UserId,
                admin.SchoolId,
                "confirmed",
                new JsonObject
                {
                    ["eligible"] = eligible,
                    ["confirmedBy"] = admin.DisplayName,
                    ["confirmedAt"] = now,
                },
                old?.CreatedAt ?? now,
                now);
        }).ToList();
        // Records whose Id matches a new qualification are dropped and the new ones appended, so
        // QualificationStatus judges the updated set.
        var retained = data.Admission.Records.Where(item => qualifications.All(entry => entry.Id != item.Id));
        data = data with
        {
            Admission = data.Admission with
            {
                Records = [.. retained, .. qualifications],
            },
        };
        var status = QualificationStatus(data, examId, admin.SchoolId);
        var publications = new List<CandidateAdmissionRecord>();
        // The school's qualification publication is written or refreshed only once
        // QualificationStatus reports the school complete.
        if (Boolean(status["complete"]))
        {
            var old = Records(data, "qualification_publication", examId).FirstOrDefault(item => item.SchoolId == admin.SchoolId);
            var publication = old?.Payload.DeepClone()!.AsObject() ?? new JsonObject();
            publication["publishedAt"] = now;
            publication["rows"] = status["rows"]!.DeepClone();
            publications.Add(new CandidateAdmissionRecord(
                old?.Id ?? Uid("qualification_publication"),
                "qualification_publication",
                examId,
                admin.Id,
                admin.SchoolId,
                "published",
                publication,
                old?.CreatedAt ?? now,
                now));
        }
        await repository.SaveRecordsAsync(
            [.. qualifications, .. publications],
            Audit(admin, bulk ? "批量确认指标分配资格" : "确认指标分配资格", $"{qualifications.Count} 人 · {(eligible ? "有资格" : "无资格")}"),
            cancellationToken);
        var response = new JsonObject
        {
            ["ok"] = true,
            ["qualificationStatus"] = status,
            ["published"] = Boolean(status["complete"]),
        };
        // Bulk replies with a count. A single confirmation returns the first, and expected only,
        // record.
        if (bulk) response["count"] = qualifications.Count;
        else
        {
            response["qualification"] = RecordJson(qualifications[0]);
            response["message"] = Boolean(status["complete"]) ? "资格已确认；本校全部考生确认完成，公示已自动发布" : "资格已确认";
        }
        return Success(response);
    }
    /// <summary>
    /// The five sources are awaited one after another and combined into one AdmissionData snapshot,
    /// which the methods above query and overlay.
    /// </summary>
    private async Task<AdmissionData> LoadAsync(CancellationToken cancellationToken)
    {
        var admission = await admissionRepository.LoadAsync(cancellationToken);
        var operational = await operationalLoader.LoadAsync(cancellationToken);
        var accounts = await directoryLoader.LoadAsync(cancellationToken);
        var results = await resultLoader.LoadAsync(cancellationToken);
        var summaries = await resultLoader.LoadSummariesAsync(cancellationToken);
        return new AdmissionData(admission, operational, accounts, results, summaries);
    }
    /// <summary>
    /// Filters records by kind, and by exam when examId is given. A null examId matches records of
    /// every exam.
    /// </summary>
    private static IEnumerable<CandidateAdmissionRecord> Records(AdmissionData data, string kind, string? examId = null) =>
        data.Admission.Records.Where(item => item.Kind == kind && (examId is null || item.ExamId == examId));
}
