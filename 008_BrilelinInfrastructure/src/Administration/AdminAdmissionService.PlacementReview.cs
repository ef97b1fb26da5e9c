/*
 * Lets an admission school account accept placements awaiting school review, or request their
 * withdrawal, one at a time or in a batch. It also resolves the shared context that reporting and
 * notice-scan actions need. Each entry point follows the same order: resolve the session to a
 * school user, load the data, bind the user to a school, validate the input, then save new record
 * copies with an audit entry. ResolveReportingAsync and ResolveScanTargetAsync return either a
 * failure result or a bundle holding the user, school, data, approved plan and editable reporting
 * record. Payload helpers deep-clone before writing, so loaded records keep their original
 * payloads.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Candidate;
using Brilelin.Infrastructure.Security;

namespace Brilelin.Infrastructure.Administration;

/// <summary>普通高中招生工作台领域服务。</summary>
internal sealed partial class AdminAdmissionService : IAdminAdmissionService
{
    /// <summary>
    /// Uses the default HashSet comparer, so phase names match exactly and case-sensitively.
    /// </summary>
    private static readonly HashSet<string> Phases = ["draft", "filling", "closed", "matching", "school_review", "reporting", "supplementary", "completed"];
    /// <summary>
    /// Keyed ordinally by category; each value lists the type codes allowed under that category.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> SpecialtyTypes = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["sports"] = ["track_field", "basketball", "football", "volleyball", "table_tennis", "badminton", "swimming", "martial_arts", "aerobics_cheer"],
        ["arts"] = ["vocal_music", "instrumental_music", "dance", "fine_arts", "calligraphy", "drama_broadcasting"]
    };
    /// <summary>
    /// Maps display names to a category and type pair; every pair here names a type that is listed
    /// under the same category in SpecialtyTypes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Category, string Type)> LegacySpecialties = new Dictionary<string, (string Category, string Type)>(StringComparer.Ordinal)
    {
        ["田径"] = ("sports", "track_field"), ["篮球"] = ("sports", "basketball"), ["足球"] = ("sports", "football"),
        ["排球"] = ("sports", "volleyball"), ["乒乓球"] = ("sports", "table_tennis"), ["羽毛球"] = ("sports", "badminton"),
        ["游泳"] = ("sports", "swimming"), ["武术"] = ("sports", "martial_arts"), ["健美操与啦啦操"] = ("sports", "aerobics_cheer"),
        ["声乐"] = ("arts", "vocal_music"), ["器乐"] = ("arts", "instrumental_music"), ["舞蹈"] = ("arts", "dance"),
        ["美术"] = ("arts", "fine_arts"), ["书法"] = ("arts", "calligraphy"), ["戏剧与播音"] = ("arts", "drama_broadcasting")
    };
    /// <summary>
    /// Not anchored, so Match finds a code of "AN-" plus 24 hex digits inside longer scanned text.
    /// </summary>
    private static readonly Regex AdmissionNoticePattern = new(@"AN-[A-F0-9]{24}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public async Task<AdminEndpointResult> ReviewAdmissionSchoolPlacementsAsync(string? sessionToken, JsonObject body, CancellationToken cancellationToken)
    {
        var (user, failure) = await ResolveAdmissionSchoolAsync(sessionToken, cancellationToken);
        if (failure is not null) return failure;
        var data = await LoadAsync(cancellationToken);
        var school = AdmissionSchool(data, user!);
        if (school is null) return Error(403, "招生学校账号未绑定有效学校");
        // A missing or non-array "ids" yields an empty list. Blank entries are dropped and
        // duplicates removed, so the later count check compares distinct ids only.
        var ids = (body["ids"] as JsonArray ?? []).Select(Text).Select(item => Clean(item, 64)).Where(item => item.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
        var decision = Clean(Text(body["decision"]), 30);
        var note = Clean(Text(body["note"]), 500);
        if (ids.Length == 0) return Error(400, "请至少选择一名待审核考生");
        if (decision is not ("accept" or "withdraw")) return Error(400, "请选择接收或申请退档");
        // Only a withdrawal needs a note of at least 8 characters after cleaning; an accept may
        // carry an empty note.
        if (decision == "withdraw" && note.Length < 8) return Error(400, "批量申请退档必须填写至少 8 个字的特殊理由");
        var selected = Records(data, "placement").Where(item => ids.Contains(item.Id, StringComparer.Ordinal) && item.SchoolId == school.Id && item.Status == "school_review").ToArray();
        // All-or-nothing: if 3 ids are sent and only 2 are this school's records still in
        // school_review, the counts differ and nothing is saved.
        if (selected.Length != ids.Length) return Error(409, "所选记录中包含已处理或不属于本校的投档记录，请刷新后重试");
        var now = NowIso();
        var updated = selected.Select(item => ReviewedPlacement(item, decision, note, now)).ToArray();
        // All updated records go to the repository in one call, with a single audit entry naming
        // the school and the head count.
        await repository.SaveRecordsAsync(updated, Audit(user!, decision == "accept" ? "批量接收投档考生" : "批量申请退档", $"{school.Name} · {updated.Length} 人"), cancellationToken);
        return Success(new JsonObject { ["ok"] = true, ["count"] = updated.Length, ["decision"] = decision });
    }

    /// <summary>
    /// Unlike the batch path, the placement is looked up before the decision is checked, so an
    /// unknown id returns 404 even when the decision is invalid.
    /// </summary>
    public async Task<AdminEndpointResult> ReviewAdmissionSchoolPlacementAsync(string? sessionToken, string placementId, JsonObject body, CancellationToken cancellationToken)
    {
        var (user, failure) = await ResolveAdmissionSchoolAsync(sessionToken, cancellationToken);
        if (failure is not null) return failure;
        var data = await LoadAsync(cancellationToken);
        var school = AdmissionSchool(data, user!);
        if (school is null) return Error(403, "招生学校账号未绑定有效学校");
        // placementId is compared as given, without the cleaning applied to batch ids.
        var placement = Records(data, "placement").FirstOrDefault(item => item.Id == placementId && item.SchoolId == school.Id && item.Status == "school_review");
        if (placement is null) return Error(404, "待审核投档记录不存在");
        var decision = Clean(Text(body["decision"]), 30);
        var note = Clean(Text(body["note"]), 500);
        if (decision is not ("accept" or "withdraw")) return Error(400, "请选择接收或申请退档");
        if (decision == "withdraw" && note.Length < 8) return Error(400, "申请退档必须填写至少 8 个字的特殊理由");
        var updatedPlacement = ReviewedPlacement(placement, decision, note, NowIso());
        await repository.SaveRecordsAsync([updatedPlacement], Audit(user!, decision == "accept" ? "接收投档考生" : "申请退档", school.Name + " · " + placement.Id), cancellationToken);
        return Success(new JsonObject { ["ok"] = true, ["placement"] = RecordJson(updatedPlacement) });
    }

    /// <summary>
    /// With no requiredStatus, the reporting record must be in draft or rejected; otherwise its
    /// status must equal requiredStatus exactly.
    /// </summary>
    private async Task<ResolvedReporting> ResolveReportingAsync(string? sessionToken, string examId, CancellationToken cancellationToken, string? requiredStatus = null)
    {
        var (user, failure) = await ResolveAdmissionSchoolAsync(sessionToken, cancellationToken);
        if (failure is not null) return ResolvedReporting.Failed(failure);
        var data = await LoadAsync(cancellationToken);
        var school = AdmissionSchool(data, user!);
        if (school is null) return ResolvedReporting.Failed(Error(403, "招生学校账号未绑定有效学校"));
        var normalizedExamId = Clean(examId, 64);
        var plan = Records(data, "plan", normalizedExamId).FirstOrDefault(item => item.SchoolId == school.Id && item.Status == "approved");
        // The editable reporting record is fetched only after an approved plan for this school and
        // exam is found.
        var status = plan is null ? null : EditableReportingRecord(data, normalizedExamId, school.Id);
        var statusAllowed = requiredStatus is null
            ? status?.Status is "draft" or "rejected"
            : status?.Status == requiredStatus;
        // A missing plan, a missing record and a disallowed status all give one 409. The message
        // depends only on whether "submitted" was required.
        if (plan is null || status is null || !statusAllowed) return ResolvedReporting.Failed(Error(409, requiredStatus == "submitted" ? "请先提交本轮考生报到情况" : "当前报到批次不能修改暂存状态"));
        return new ResolvedReporting(user!, school, data, plan, status, null);
    }

    private async Task<ResolvedScan> ResolveScanTargetAsync(string? sessionToken, string rawCode, CancellationToken cancellationToken)
    {
        var (user, failure) = await ResolveAdmissionSchoolAsync(sessionToken, cancellationToken);
        if (failure is not null) return ResolvedScan.Failed(failure);
        var data = await LoadAsync(cancellationToken);
        var school = AdmissionSchool(data, user!);
        if (school is null) return ResolvedScan.Failed(Error(403, "招生学校账号未绑定有效学校"));
        // The input is upper-cased before matching, so the value later compared uses upper-case
        // hex.
        var noticeMatch = AdmissionNoticePattern.Match(rawCode.ToUpperInvariant());
        if (!noticeMatch.Success) return ResolvedScan.Failed(Error(400, "未识别到有效的录取通知书防伪码"));
        var code = noticeMatch.Value.ToUpperInvariant();
        // Only final placements of this school are checked. Each expected code is recomputed from
        // the placement, and the comparison goes through SafeEquals.
        var placement = Records(data, "placement").FirstOrDefault(item => item.SchoolId == school.Id && item.Status == "final" && DocumentVerificationCodeService.SafeEquals(code, NoticeCode(item)));
        if (placement is null) return ResolvedScan.Failed(Error(404, "该二维码不属于本校有效录取通知书"));
        var plan = Records(data, "plan", placement.ExamId).FirstOrDefault(item => item.SchoolId == school.Id && item.Status == "approved");
        var status = plan is null ? null : EditableReportingRecord(data, placement.ExamId, school.Id);
        // The placement must also appear as a row in a draft or rejected reporting record for its
        // exam; otherwise the scan is refused with 409.
        if (plan is null || status is null || status.Status is not ("draft" or "rejected") || ((status.Payload["rows"] as JsonArray) ?? []).All(item => Text(item?["placementId"]) != placement.Id)) return ResolvedScan.Failed(Error(409, "该考生不在当前可维护的报到批次"));
        return new ResolvedScan(user!, school, data, plan, status, placement, code, null);
    }

    /// <summary>
    /// Null user or school ids are passed as empty strings. The code inputs include the placement's
    /// UpdatedAt.
    /// </summary>
    private string NoticeCode(CandidateAdmissionRecord placement) => documentCodes.AdmissionNoticeCode(placement.Id, placement.UserId ?? "", placement.SchoolId ?? "", placement.ExamId, Text(placement.Payload["categoryCode"]), Text(placement.Payload["noticeNumber"]), placement.UpdatedAt);

    private static Dictionary<string, JsonObject> ReportingRowMap(CandidateAdmissionRecord record)
    {
        var rows = record.Payload["rows"] as JsonArray ?? [];
        // Rows are deep-cloned so edits leave the record untouched. Non-object rows are skipped,
        // and two rows with the same placementId make ToDictionary throw.
        return rows.OfType<JsonObject>().ToDictionary(item => Text(item["placementId"]), item => item.DeepClone().AsObject(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns a copy with its status, timestamp and payload replaced. The rows array is rebuilt
    /// from the given sequence, and any other payload keys survive the clone.
    /// </summary>
    private static CandidateAdmissionRecord UpdateReportingRecord(CandidateAdmissionRecord record, string status, IEnumerable<JsonObject> rows, string actor, string now, params (string Name, JsonNode Value)[] additions)
    {
        var payload = record.Payload.DeepClone().AsObject();
        payload["rows"] = new JsonArray(rows.Select(item => (JsonNode?)item).ToArray());
        // Additions are applied after rows are set, so an addition with the same name, including
        // "rows", overwrites the earlier value.
        foreach (var addition in additions) payload[addition.Name] = addition.Value;
        return record with
        {
            Status = status,
            UpdatedAt = now,
            Payload = payload
        };
    }

    /// <summary>
    /// "accept" maps to admitted and any other decision to withdrawal_pending; callers allow only
    /// accept or withdraw. The note is always stored as schoolDecisionNote and, for withdraw, also
    /// as withdrawalReason.
    /// </summary>
    private static CandidateAdmissionRecord ReviewedPlacement(CandidateAdmissionRecord placement, string decision, string note, string now)
    {
        var payload = placement.Payload.DeepClone().AsObject();
        payload["schoolDecisionNote"] = note;
        if (decision == "withdraw") payload["withdrawalReason"] = note;
        return placement with
        {
            Status = decision == "accept" ? "admitted" : "withdrawal_pending",
            Payload = payload,
            UpdatedAt = now
        };
    }

    /// <summary>
    /// Any status other than reported or not_reported, including unknown values, maps to "P".
    /// </summary>
    private static string ReportingCode(string status) => status switch
    {
        "reported" => "Y",
        "not_reported" => "N",
        _ => "P"
    };

    /// <summary>
    /// Holds the snapshots and result lists that one loaded data set is made of.
    /// </summary>
    private sealed record AdmissionData(
        CandidateAdmissionSnapshot Admission,
        AdminOperationalSnapshot Operational,
        AdminAccountBatchSnapshot Directory,
        IReadOnlyList<AdminWorkflowResult> Results,
        IReadOnlyList<AdminRegistrationResultSummary> ResultSummaries);

    /// <summary>
    /// Carries either a resolved user or an error result; Failed sets the user to null.
    /// </summary>
    private sealed record ResolvedAdmin(AuthenticationUser? User, AdminEndpointResult? Error)
    {
        public static ResolvedAdmin Failed(AdminEndpointResult error) => new((AuthenticationUser?)null, error);
    }

    /// <summary>
    /// Holds the fixed scores and records for one candidate. NextChoiceIndex is its only settable
    /// property, so it can change while the other values stay fixed.
    /// </summary>
    private sealed class AdmissionCandidate(CandidateAdmissionRecord preference, OperationalProfile profile, OperationalRegistration registration, double culturalScore, double featureScore, int nextChoiceIndex)
    {
        public CandidateAdmissionRecord Preference { get; } = preference;
        public OperationalProfile Profile { get; } = profile;
        public OperationalRegistration Registration { get; } = registration;
        public double CulturalScore { get; } = culturalScore;
        public double FeatureScore { get; } = featureScore;
        public int NextChoiceIndex { get; set; } = nextChoiceIndex;
    }
}
