/*
 * Builds the JSON that school admission accounts see and export by joining admission records with
 * users, profiles, registrations, exams, schools, classes and results from one loaded
 * AdmissionData snapshot. ReportingBatch wraps ReportingRows with exam, round, status and progress
 * data. AdmissionSchoolPlacement and AdmittedCandidateRow each shape one placement, the first with
 * a masked ID and the second as a flat row. ReplaceRecord returns a new snapshot instead of
 * changing one in place. FilterLedgerRows narrows ledger rows by selected ids, exact field values
 * and keywords.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using Brilelin.Application.Administration;
using Brilelin.Application.Authentication;
using Brilelin.Application.Public;
using Brilelin.Infrastructure;
using Brilelin.Infrastructure.Candidate;
namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminAdmissionService : IAdminAdmissionService
{
    /// <summary>
    /// Picks the school's final placements for a plan's exam. With a report record, only placements
    /// listed in its rows are kept. With no record, placements whose finalizedRound matches the
    /// round are kept; the round then falls back to 1, so round-1 placements show up before any
    /// report exists.
    /// </summary>
    private static JsonObject[] ReportingRows(AdmissionData data, CandidateAdmissionRecord plan, CandidateAdmissionRecord? record)
    {
        OperationalExam? exam = data.Operational.Exams.FirstOrDefault(item => item.Id == plan.ExamId);
        AdminSchool? school = School(data, plan.SchoolId);
        IEnumerable<JsonObject> rows = (record?.Payload["rows"] as JsonArray ?? []).OfType<JsonObject>();
        // Keyed by placementId with ordinal comparison; ToDictionary throws if two report rows
        // share a placementId.
        Dictionary<string, JsonObject> rowByPlacement = rows.ToDictionary(item => Text(item["placementId"]), StringComparer.Ordinal);
        HashSet<string> placementIds = rowByPlacement.Keys.ToHashSet(StringComparer.Ordinal);
        int round = Integer(record?.Payload["round"], 1);
        // The reporting school must match the plan's school, and only placements with status
        // "final" are considered.
        return Records(data, "placement", plan.ExamId).Where(item => item.SchoolId == plan.SchoolId && item.Status == "final" && (placementIds.Contains(item.Id) || record is null && Integer(item.Payload["finalizedRound"], 1) == round))
            .Select(item =>
            {
                rowByPlacement.TryGetValue(item.Id, out JsonObject? reportRow);
                AdminUser? candidateUser = data.Directory.Users.FirstOrDefault(user => user.Id == item.UserId);
                OperationalProfile? candidateProfile = data.Operational.Profiles.FirstOrDefault(profile => profile.UserId == item.UserId);
                // A placement with no report row, or an empty reported status, counts as
                // "pending". The switch below maps "reported" to Y, "not_reported" to N and every
                // other value, pending included, to P.
                var status = Text(reportRow?["status"]) is { Length: > 0 } reportedStatus ? reportedStatus : "pending";
                JsonObject result = new()
                {
                    ["placementId"] = item.Id,
                    ["noticeNumber"] = Text(item.Payload["noticeNumber"]),
                    ["candidateNumber"] = candidateUser?.CandidateNumber ?? "",
                    ["name"] = Text(candidateProfile?.Data["name"]) is { Length: > 0 } name ? name : candidateUser?.DisplayName ?? "",
                    ["idNumberMasked"] = MaskId(Text(candidateProfile?.Data["idNumber"])),
                    ["examCode"] = Text(exam?.Data["code"]),
                    ["schoolCode"] = school?.Code ?? "",
                    ["categoryName"] = Text(item.Payload["categoryName"]),
                    ["status"] = status,
                    ["statusCode"] = status switch
                    {
                        "reported" => "Y",
                        "not_reported" => "N",
                        _ => "P"
                    },
                    ["note"] = Text(reportRow?["note"]),
                    ["updatedAt"] = reportRow?["updatedAt"]?.DeepClone()
                };
                return result;
            })
            .OrderBy(item => Text(item["candidateNumber"]), StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Gives the defaults for a school that has not started reporting: an empty id, status
    /// "not_started" and round 1 passed as the fallback, while rows and progress are still computed
    /// from the plan.
    /// </summary>
    private static JsonObject ReportingBatch(AdmissionData data, CandidateAdmissionRecord plan, CandidateAdmissionRecord? record)
    {
        OperationalExam? exam = data.Operational.Exams.FirstOrDefault(item => item.Id == plan.ExamId);
        JsonObject batch = new()
        {
            ["id"] = record?.Id ?? "",
            ["exam"] = new JsonObject { ["id"] = exam?.Id ?? plan.ExamId, ["code"] = Text(exam?.Data["code"]), ["name"] = Text(exam?.Data["name"]) },
            ["round"] = Integer(record?.Payload["round"], 1),
            ["status"] = record?.Status ?? "not_started"
        };
        batch["rows"] = new JsonArray(ReportingRows(data, plan, record));
        batch["progress"] = PlanProgress(data, plan);
        batch["supplementDecision"] = Text(record?.Payload["supplementDecision"]);
        batch["decisionNote"] = Text(record?.Payload["decisionNote"]);
        batch["approvalNote"] = Text(record?.Payload["approvalNote"]);
        batch["updatedAt"] = JsonValue.Create(record?.UpdatedAt);
        return batch;
    }

    /// <summary>
    /// Starts from the record's own JSON and adds the exam name, which falls back to the exam id
    /// when empty. It also adds candidate details with a masked ID number, the specialty fields and
    /// the candidate's results.
    /// </summary>
    private static JsonObject AdmissionSchoolPlacement(AdmissionData data, CandidateAdmissionRecord item)
    {
        JsonObject result = RecordJson(item);
        OperationalProfile? candidateProfile = data.Operational.Profiles.FirstOrDefault(profile => profile.UserId == item.UserId);
        AdminUser? candidateUser = data.Directory.Users.FirstOrDefault(user => user.Id == item.UserId);
        OperationalRegistration? registration = data.Operational.Registrations.FirstOrDefault(registration => registration.UserId == item.UserId && registration.ExamId == item.ExamId);
        OperationalExam? exam = data.Operational.Exams.FirstOrDefault(entry => entry.Id == item.ExamId);
        // Results come only from the registration for this user and exam; with no registration the
        // list is empty. Each entry repeats the registration's featureScore.
        JsonNode[] results = registration is null ? [] : [.. data.Results.Where(result => result.RegistrationId == registration.Id).Select(result => (JsonNode)new JsonObject { ["subjectCode"] = result.SubjectId, ["score"] = result.Score, ["feature"] = Number(registration.Data["featureScore"]) })];
        result["examName"] = Text(exam?.Data["name"]) is { Length: > 0 } name ? name : item.ExamId;
        JsonObject candidate = new() { ["registrationNumber"] = candidateUser?.CandidateNumber ?? "", ["name"] = Text(candidateProfile?.Data["name"]), ["gender"] = Text(candidateProfile?.Data["gender"]), ["idNumberMasked"] = MaskId(Text(candidateProfile?.Data["idNumber"])) };
        // ResolveSpecialty yields a category and type pair from the profile data, and an empty
        // object is used when there is no profile. The label below is built from both parts.
        candidate["specialtyCategory"] = ResolveSpecialty(candidateProfile?.Data ?? []).Item1;
        candidate["specialtyType"] = ResolveSpecialty(candidateProfile?.Data ?? []).Item2;
        candidate["specialtyLabel"] = SpecialtyLabel(ResolveSpecialty(candidateProfile?.Data ?? []).Item1, ResolveSpecialty(candidateProfile?.Data ?? []).Item2);
        candidate["specialtyCertificate"] = Text(candidateProfile?.Data["specialtyCertificate"]);
        candidate["policyEligibility"] = Text(candidateProfile?.Data["policyEligibility"]);
        result["candidate"] = candidate;
        result["featureScore"] = Number(registration?.Data["featureScore"]);
        result["results"] = new JsonArray(results);
        return result;
    }

    /// <summary>
    /// Builds one export row for an admitted candidate with full, unmasked profile fields.
    /// Directory data is preferred, with profile values as fallbacks: candidate number from the
    /// registration, source school from "school" and class from "grade".
    /// </summary>
    private static JsonObject AdmittedCandidateRow(AdmissionData data, OperationalExam exam, AdminSchool school, CandidateAdmissionRecord item)
    {
        OperationalProfile? profile = data.Operational.Profiles.FirstOrDefault(profile => profile.UserId == item.UserId);
        AdminUser? candidateUser = data.Directory.Users.FirstOrDefault(user => user.Id == item.UserId);
        OperationalRegistration? registration = data.Operational.Registrations.FirstOrDefault(registration => registration.UserId == item.UserId && registration.ExamId == exam.Id);
        AdminSchool? sourceSchool = School(data, profile?.SchoolId);
        AdminClass? schoolClass = data.Directory.Classes.FirstOrDefault(entry => entry.Id == profile?.ClassId);
        (string, string) specialty = ResolveSpecialty(profile?.Data ?? []);
        AdminWorkflowResult[] results = registration is null ? [] : [.. data.Results.Where(result => result.RegistrationId == registration.Id)];
        // The address joins province, city, district and street with spaces, skipping empty parts,
        // so "A", "", "C", "D" gives "A C D". The guardian fields fall back to the emergency
        // contact fields. Subject scores become "subject:score" pairs joined by a full-width
        // semicolon.
        JsonObject row = new()
        {
            ["candidateNumber"] = candidateUser?.CandidateNumber ?? Text(registration?.Data["registrationNumber"]),
            ["name"] = Text(profile?.Data["name"]) is { Length: > 0 } name ? name : candidateUser?.DisplayName ?? "",
            ["gender"] = Text(profile?.Data["gender"]),
            ["idNumber"] = Text(profile?.Data["idNumber"]),
            ["phone"] = Text(profile?.Data["phone"]),
            ["email"] = Text(profile?.Data["email"]),
            ["birthDate"] = Text(profile?.Data["birthDate"]),
            ["ethnicity"] = Text(profile?.Data["ethnicity"]),
            ["nativePlace"] = Text(profile?.Data["nativePlace"]),
            ["sourceSchoolCode"] = sourceSchool?.Code ?? "",
            ["sourceSchool"] = sourceSchool?.Name ?? Text(profile?.Data["school"]),
            ["className"] = schoolClass?.Name ?? Text(profile?.Data["grade"]),
            ["address"] = string.Join(' ', new[] { Text(profile?.Data["provinceName"]), Text(profile?.Data["cityName"]), Text(profile?.Data["districtName"]), Text(profile?.Data["address"]) }.Where(value => value.Length > 0)),
            ["guardianName"] = Text(profile?.Data["guardianName"]) is { Length: > 0 } guardianName ? guardianName : Text(profile?.Data["emergencyContact"]),
            ["guardianPhone"] = Text(profile?.Data["guardianPhone"]) is { Length: > 0 } guardianPhone ? guardianPhone : Text(profile?.Data["emergencyPhone"]),
            ["specialty"] = SpecialtyLabel(specialty.Item1, specialty.Item2),
            ["specialtyCertificate"] = Text(profile?.Data["specialtyCertificate"]),
            ["policyEligibility"] = Text(profile?.Data["policyEligibility"]),
            ["featureScore"] = Number(registration?.Data["featureScore"]),
            ["subjectScores"] = string.Join('；', results.Select(result => $"{result.SubjectId}:{AdminResultStatistics.Format(result.Score)}")),
            ["totalScore"] = Number(item.Payload["totalScore"]),
            ["admittedSchool"] = school.Name,
            ["categoryName"] = Text(item.Payload["categoryName"]),
            ["preferenceOrder"] = Integer(item.Payload["preferenceOrder"], 0)
        };
        return row;
    }

    /// <summary>
    /// Swaps in every record whose Id matches the updated one and copies the rest into a new
    /// snapshot. If no Id matches, the result holds the same records.
    /// </summary>
    private static AdmissionData ReplaceRecord(AdmissionData data, CandidateAdmissionRecord updated)
        => data with { Admission = data.Admission with { Records = data.Admission.Records.Select(item => item.Id == updated.Id ? updated : item).ToArray() } };

    /// <summary>
    /// Returns a new object on each call, so callers can change it freely. The body holds a
    /// double-brace placeholder token.
    /// </summary>
    private static JsonObject DefaultNoticeTemplate() => new()
    {
        ["eyebrow"] = "ADMISSION NOTICE",
        ["title"] = "录 取 通 知 书",
        ["body"] = "经审核，你已被我校 {{录取类别}} 正式录取。谨向你表示祝贺！请按学校通知要求办理报到手续。",
        ["footer"] = "请妥善保管本通知书，报到时出示。",
        ["primaryColor"] = "#8d2028",
        ["accentColor"] = "#c9a45b"
    };

    /// <summary>
    /// Accepts only '#' followed by six hex digits: "#8d2028" passes, while "#fff" fails on length
    /// and "8d2028x" fails on the first character.
    /// </summary>
    private static bool ValidColor(string value) => value.Length == 7 && value[0] == '#' && value[1..].All(Uri.IsHexDigit);

    /// <summary>
    /// The session is resolved before data is loaded, and its error is returned as is. An account
    /// not bound to a school gets 403.
    /// </summary>
    public async Task<AdminEndpointResult> GetAdmissionSchoolContextAsync(string? sessionToken, CancellationToken cancellationToken)
    {
        var context = await ResolveAdmissionSchoolAsync(sessionToken, cancellationToken);
        if (context.Error is not null) return context.Error;
        AdmissionData data = await LoadAsync(cancellationToken);
        AdminSchool? school = AdmissionSchool(data, context.User!);
        if (school is null) return Error(403, "招生学校账号未绑定有效学校");
        // Lists only the school's approved plans, each with its exam name and plan progress added.
        JsonNode[] plans = [.. Records(data, "plan", null).Where(item => item.SchoolId == school.Id && item.Status == "approved").Select(item =>
        {
            JsonObject result = RecordJson(item);
            result["examName"] = Text(data.Operational.Exams.FirstOrDefault(exam => exam.Id == item.ExamId)?.Data["name"]);
            result["progress"] = PlanProgress(data, item);
            return result;
        })];
        var home = await publicQueries.GetHomeAsync(cancellationToken);
        JsonArray notices = home["notices"] as JsonArray ?? [];
        // Keeps up to six home notices that have a source type and are either unscoped or scoped
        // to this school. Each is cloned before reuse, and noticeId, when present, is copied into
        // id.
        JsonNode[] notifications = [.. notices.OfType<JsonObject>()
            .Where(item => Text(item["sourceType"]).Length > 0 && (Text(item["schoolId"]).Length == 0 || Text(item["schoolId"]) == school.Id))
            .Take(6)
            .Select(item => { var clone = item.DeepClone().AsObject(); if (Text(clone["noticeId"]).Length > 0) clone["id"] = clone["noticeId"]!.DeepClone(); return (JsonNode)clone; })];
        // An exam is listed only if it is not archived and has at least one setting record with
        // enabled set.
        JsonNode[] exams = [.. data.Operational.Exams.Where(item => item.Data["archivedAt"] is null && Records(data, "setting", item.Id).Any(setting => Boolean(setting.Payload["enabled"]))).Select(item => (JsonNode)item.Data.DeepClone())];
        return Success(new JsonObject { ["ok"] = true, ["school"] = SchoolJson(school), ["plans"] = new JsonArray(plans), ["notifications"] = new JsonArray(notifications), ["exams"] = new JsonArray(exams) });
    }

    /// <summary>
    /// Turns an endpoint error into a document result that keeps the status code and body and sets
    /// the other fields to null.
    /// </summary>
    private static Brilelin.Application.Administration.AdminDocumentResult DocumentError(AdminEndpointResult error) => new(error.StatusCode, null, null, null, error.Body);

    /// <summary>
    /// A lazy iterator, so filtering happens as the caller enumerates.
    /// </summary>
    private static IEnumerable<JsonObject> FilterLedgerRows(IEnumerable<JsonObject> rows, IReadOnlyDictionary<string, string> filters)
    {
        string query = filters.GetValueOrDefault("q", "").Trim();
        // Ids come as a comma-separated list, trimmed with blanks dropped and capped at 1000. An
        // empty list means no id filter.
        HashSet<string> selectedIds = filters.GetValueOrDefault("ids", "")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Take(1000)
            .ToHashSet(StringComparer.Ordinal);
        foreach (JsonObject item in rows)
        {
            if (selectedIds.Count > 0 && !selectedIds.Contains(Text(item["id"]))) continue;
            // Each non-empty filter must equal the row's top-level value or the same key inside
            // its payload.
            if (!new[] { "examId", "schoolId", "sourceSchoolId", "status", "fillStatus", "round" }.All(key =>
            {
                string value = filters.GetValueOrDefault(key, "");
                return value.Length == 0 || Text(item[key]) == value || Text((item["payload"] as JsonObject)?[key]) == value;
            })) continue;
            string haystack = item.ToJsonString().ToLowerInvariant();
            // Splitting on a null separator splits on whitespace. Every word must appear, ignoring
            // case, somewhere in the row's serialized JSON, keys included, so "zhang final" needs
            // both words.
            if (query.Length > 0 && query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Any(word => !haystack.Contains(word.ToLowerInvariant(), StringComparison.Ordinal))) continue;
            yield return item;
        }
    }
}
