/*
 * Builds the JSON views behind admin admission screens from one AdmissionData snapshot: a school's
 * indicator-qualification status, preference records with enriched choices, placement records with
 * readable labels, and a flat list of preference rows across enabled settings. Every method is
 * static and only reads the snapshot, joining profiles, directory users, schools, classes, exams
 * and typed records by user, exam and school ids. PreferenceSnapshotRows calls PreferenceJson to
 * get enriched choices, so both show the same choice fields.
 */
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminAdmissionService : IAdminAdmissionService
{
    /// <summary>
    /// Returns the total, confirmed count, completion flag and sorted rows for one school's
    /// candidates in one exam.
    /// </summary>
    private static JsonObject QualificationStatus(AdmissionData data, string examId, string schoolId)
    {
        // A candidate counts only if the profile belongs to the school, has profileCompleted set,
        // and matches an active directory user whose role is "candidate".
        var candidates = data.Operational.Profiles
            .Where(profile => profile.SchoolId == schoolId && Boolean(profile.Data["profileCompleted"]) && data.Directory.Users.Any(user =>
                user.Id == profile.UserId && user.Role == "candidate" && user.Active))
            .ToArray();
        // Only confirmed qualification records are kept, keyed by user id with null mapped to "".
        // ToDictionary throws on a repeated key, so each user may have at most one confirmed
        // record here.
        var confirmations = Records(data, "indicator_qualification", examId)
            .Where(item => item.SchoolId == schoolId && item.Status == "confirmed")
            .ToDictionary(item => item.UserId ?? "", StringComparer.Ordinal);
        var rows = candidates.Select(profile =>
        {
            // A missing confirmation leaves the value null, so the row shows confirmed false and
            // eligible false.
            confirmations.TryGetValue(profile.UserId, out var confirmation);
            var user = data.Directory.Users.FirstOrDefault(item => item.Id == profile.UserId);
            var category = Text(profile.Data["specialtyCategory"]);
            var code = Text(profile.Data["specialtyType"]);
            // The profile name wins over the directory display name. confirmedAt falls back to the
            // record's UpdatedAt when the payload has none.
            return new JsonObject
            {
                ["userId"] = profile.UserId,
                ["registrationNumber"] = user?.CandidateNumber ?? "",
                ["name"] = Text(profile.Data["name"]) is { Length: > 0 } name ? name : user?.DisplayName ?? "",
                ["eligible"] = Boolean(confirmation?.Payload["eligible"]),
                ["confirmed"] = confirmation != null,
                ["confirmedAt"] = confirmation == null ? "" : Text(confirmation.Payload["confirmedAt"]) is { Length: > 0 } at ? at : confirmation.UpdatedAt,
                ["specialtyCategory"] = category,
                ["specialtyType"] = code,
                ["specialtyLabel"] = SpecialtyLabel(category, code)
            };
        }).OrderBy(item => Text(item["registrationNumber"]), StringComparer.Ordinal).ToArray();
        // An empty school is never complete: 0 rows gives complete false, while 3 rows with 3
        // confirmed gives true.
        return new JsonObject
        {
            ["total"] = rows.Length,
            ["confirmed"] = rows.Count(item => Boolean(item["confirmed"])),
            ["complete"] = rows.Length > 0 && rows.All(item => Boolean(item["confirmed"])),
            ["rows"] = new JsonArray(rows)
        };
    }

    /// <summary>
    /// Adds candidate identity to a preference record and fills missing school and category names
    /// on each choice.
    /// </summary>
    private static JsonObject PreferenceJson(AdmissionData data, Brilelin.Infrastructure.Candidate.CandidateAdmissionRecord item)
    {
        var json = RecordJson(item);
        var user = data.Directory.Users.FirstOrDefault(candidate => candidate.Id == item.UserId);
        var profile = data.Operational.Profiles.FirstOrDefault(candidate => candidate.UserId == item.UserId);
        json["candidate"] = new JsonObject
        {
            ["registrationNumber"] = user?.CandidateNumber ?? "",
            ["name"] = Text(profile?.Data["name"])
        };
        // A missing or non-array choices payload yields an empty list. Each choice is deep-cloned,
        // so filling names never alters the stored payload.
        var choices = (item.Payload["choices"] as JsonArray ?? new JsonArray()).Select(choice =>
        {
            var clone = choice?.DeepClone().AsObject() ?? new JsonObject();
            var schoolId = Text(clone["schoolId"]);
            var code = Text(clone["categoryCode"]);
            var school = School(data, schoolId);
            // The category name comes from the plan records for this exam and school, taking the
            // first category whose code matches.
            var category = Records(data, "plan", item.ExamId)
                .Where(plan => plan.SchoolId == schoolId)
                .SelectMany(PlanCategories)
                .FirstOrDefault(entry => Text(entry["code"]) == code);
            // Values already stored on the choice take precedence, and the current school data
            // only fills blanks.
            clone["schoolCode"] = Text(clone["schoolCode"]) is { Length: > 0 } sc ? sc : school?.Code ?? "";
            clone["schoolName"] = Text(clone["schoolName"]) is { Length: > 0 } sn ? sn : school?.Name ?? "";
            clone["categoryName"] = Text(clone["categoryName"]) is { Length: > 0 } categoryName ? categoryName : Text(category?["name"]);
            return (JsonNode)clone;
        });
        json["choices"] = new JsonArray(choices.ToArray());
        return json;
    }

    /// <summary>
    /// Adds the candidate's details, source and target school, exam and status labels to a
    /// placement record.
    /// </summary>
    private static JsonObject PlacementJson(AdmissionData data, Brilelin.Infrastructure.Candidate.CandidateAdmissionRecord item)
    {
        var json = RecordJson(item);
        var user = data.Directory.Users.FirstOrDefault(candidate => candidate.Id == item.UserId);
        var profile = data.Operational.Profiles.FirstOrDefault(candidate => candidate.UserId == item.UserId);
        var school = School(data, item.SchoolId);
        var cls = data.Directory.Classes.FirstOrDefault(entry => entry.Id == profile?.ClassId);
        json["candidate"] = new JsonObject
        {
            ["registrationNumber"] = user?.CandidateNumber ?? "",
            ["name"] = Text(profile?.Data["name"]),
            ["idNumberMasked"] = MaskId(Text(profile?.Data["idNumber"])),
            ["specialtyLabel"] = SpecialtyLabel(Text(profile?.Data["specialtyCategory"]), Text(profile?.Data["specialtyType"]))
        };
        // When the profile's school is not found, id and code stay empty and the name falls back
        // to the free-text school in the profile. The same goes for className with the profile's
        // grade.
        json["sourceSchoolId"] = School(data, profile?.SchoolId)?.Id ?? "";
        json["sourceSchoolCode"] = School(data, profile?.SchoolId)?.Code ?? "";
        json["sourceSchoolName"] = School(data, profile?.SchoolId)?.Name ?? Text(profile?.Data["school"]);
        json["className"] = cls?.Name ?? Text(profile?.Data["grade"]);
        json["schoolCode"] = school?.Code ?? "";
        json["schoolName"] = school?.Name ?? "";
        json["examCode"] = Text(data.Operational.Exams.FirstOrDefault(exam => exam.Id == item.ExamId)?.Data["code"]);
        json["examName"] = Text(data.Operational.Exams.FirstOrDefault(exam => exam.Id == item.ExamId)?.Data["name"]);
        // Known admission statuses get fixed labels, and any other status is shown as its raw
        // code.
        json["admissionStatusLabel"] = item.Status switch
        {
            "school_review" => "学校审核中",
            "admitted" => "拟录取",
            "final" => "正式录取",
            "withdrawal_pending" => "退档待审",
            "withdrawn" => "已退档",
            "forfeited" => "未报到放弃",
            _ => item.Status
        };
        // The reporting code is stored raw next to its label, and an unrecognised code is labelled
        // "—".
        var reportingStatus = ReportingStatusCode(data, item);
        json["reportingStatus"] = reportingStatus;
        json["reportingStatusLabel"] = reportingStatus switch
        {
            "reported" => "已报到",
            "not_reported" => "未报到",
            "pending" => "待确认",
            _ => "—"
        };
        return json;
    }

    /// <summary>
    /// Builds one row for each approved registration under each enabled setting, describing that
    /// candidate's preference-filling state for the setting's round.
    /// </summary>
    private static JsonObject[] PreferenceSnapshotRows(AdmissionData data)
    {
        var settings = Records(data, "setting", null).Where(setting => Boolean(setting.Payload["enabled"])).ToArray();
        // Rows are sorted by exam name with a zh-CN culture comparer that is case-sensitive, then
        // by registration number in ordinal order.
        return [.. settings.SelectMany(setting =>
        {
            // round defaults to 1 and maxSubmissions to 3 when the setting payload lacks them.
            var round = Integer(setting.Payload["round"], 1);
            var maxSubmissions = Integer(setting.Payload["maxSubmissions"], 3);
            return data.Operational.Registrations.Where(item => item.ExamId == setting.ExamId && item.Status == "approved").Select(registration =>
            {
                var profile = data.Operational.Profiles.FirstOrDefault(item => item.UserId == registration.UserId);
                var user = data.Directory.Users.FirstOrDefault(item => item.Id == registration.UserId);
                // Registrations without a profile, or without an active candidate user, produce
                // null and are removed by the Where after the Select.
                if (profile is null || user is null || !user.Active || user.Role != "candidate") return null;
                // A preference record without a round counts as round 1, so it matches a round-1
                // setting.
                var record = Records(data, "preference", setting.ExamId).FirstOrDefault(item => item.UserId == profile.UserId && Integer(item.Payload["round"], 1) == round);
                var confirmation = Records(data, "indicator_qualification", setting.ExamId).FirstOrDefault(item => item.UserId == profile.UserId);
                // First throws if the setting's exam is absent from the operational exams.
                var exam = data.Operational.Exams.First(item => item.Id == setting.ExamId);
                var school = School(data, profile.SchoolId);
                var cls = data.Directory.Classes.FirstOrDefault(item => item.Id == profile.ClassId);
                var submissionCount = Integer(record?.Payload["submissionCount"], 0);
                var isSupplementary = setting.Status == "supplementary";
                // Only supplementary phases check placements. A "withdrawn" placement is not in
                // the list, so a withdrawn candidate can still fill preferences.
                var hasPlacement = isSupplementary && Records(data, "placement", setting.ExamId).Any(item =>
                    item.UserId == profile.UserId && item.Status is "school_review" or "admitted" or "final" or "withdrawal_pending" or "forfeited");
                // Trace with maxSubmissions 3: no record and no total score gives "unavailable",
                // no record with a score gives "unfilled", a record with count 2 gives
                // "submitted", and count 3 gives "locked". The supplementary placement check wins
                // over all of these.
                string status;
                if (isSupplementary && hasPlacement) status = "ineligible";
                else if (record is null || submissionCount < maxSubmissions) status = record is null && CandidateTotalScore(data, setting.ExamId, profile.UserId) is null ? "unavailable" : record is null ? "unfilled" : "submitted";
                else status = "locked";
                // "unfilled" falls through to the default label.
                var fillStatus = status switch
                {
                    "submitted" => "已填报",
                    "locked" => "已锁定",
                    "unavailable" => "成绩未齐",
                    "ineligible" => "不可补录",
                    _ => "尚未填报"
                };
                // The choices array already belongs to the object PreferenceJson returned, so it
                // is cloned before being attached to this row.
                var choices = record is null ? new JsonArray() : PreferenceJson(data, record)["choices"]!.DeepClone().AsArray();
                // The id joins exam, round and user, for example "e1:2:u9", which is unique per
                // setting round and candidate.
                return new JsonObject
                {
                    ["id"] = $"{setting.ExamId}:{round}:{registration.UserId}",
                    ["examId"] = setting.ExamId,
                    ["examCode"] = Text(exam.Data["code"]),
                    ["examName"] = Text(exam.Data["name"]),
                    ["round"] = round,
                    ["phase"] = setting.Status,
                    ["status"] = status,
                    ["fillStatus"] = fillStatus,
                    ["lockStatus"] = status == "locked" ? "已锁定" : status == "ineligible" ? "不可填报" : "未锁定",
                    ["submissionCount"] = submissionCount,
                    ["maxSubmissions"] = maxSubmissions,
                    ["submittedAt"] = Text(record?.Payload["submittedAt"]) is { Length: > 0 } submittedAt ? submittedAt : record?.UpdatedAt ?? "",
                    ["sourceSchoolId"] = school?.Id ?? "",
                    ["sourceSchoolCode"] = school?.Code ?? "",
                    ["sourceSchoolName"] = school?.Name ?? Text(profile.Data["school"]),
                    ["className"] = cls?.Name ?? Text(profile.Data["grade"]),
                    ["specialty"] = SpecialtyLabel(Text(profile.Data["specialtyCategory"]), Text(profile.Data["specialtyType"])),
                    ["indicatorStatus"] = confirmation is null ? "未确认" : Boolean(confirmation.Payload["eligible"]) ? "有资格" : "无资格",
                    ["candidate"] = new JsonObject
                    {
                        ["userId"] = registration.UserId,
                        ["registrationNumber"] = user.CandidateNumber ?? "",
                        ["name"] = Text(profile.Data["name"]) is { Length: > 0 } name ? name : user.DisplayName
                    },
                    ["choices"] = choices
                };
            }).Where(item => item is not null).Cast<JsonObject>();
        })
        .OrderBy(item => Text(item["examName"]), StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("zh-CN"), false))
        .ThenBy(item => Text(item["candidate"]?["registrationNumber"]), StringComparer.Ordinal)];
    }
}
