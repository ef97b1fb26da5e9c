/*
 * Builds the JSON the admission admin service returns from stored admission records of kinds
 * "plan", "placement" and "notification", fetched per exam. Cutoff rows, plan progress, remaining
 * quota and each placement's reporting status all read plan categories from a plan payload's
 * "categories" array. Reporting outcomes come from the "rows" arrays of "admission_reporting"
 * notifications, matched by placement id, with higher rounds winning. Admin checks run from token
 * to session user to an active, unarchived admin, then narrow to super or school level. The
 * remaining helpers turn schools, users, exams and records into JSON objects and normalize
 * category input.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Candidate;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminAdmissionService : IAdminAdmissionService
{
    /// <summary>
    /// Groups final placements by school id and category code joined with "|". The lowest total
    /// score in a group is its cutoff and the highest is its highest score. Rows are sorted by
    /// school name, then category name, with a zh-CN comparer.
    /// </summary>
    private static JsonArray AdmissionCutoffRows(AdmissionData data, string examId)
    {
        return new JsonArray([
            ..Records(data, "placement", examId)
                .Where(item => item.Status == "final")
                .GroupBy(item => item.SchoolId + "|" + Text(item.Payload["categoryCode"]), StringComparer.Ordinal)
                .Select(group =>
                {
                    // GroupBy never yields an empty group, so First, Max and Min below cannot fail
                    // on an empty sequence.
                    var first = group.First();
                    var scores = group.Select(item => Number(item.Payload["totalScore"])).ToArray();
                    // Only the first approved plan for the school is used, and it is looked up
                    // again for every group.
                    var plan = Records(data, "plan", examId).FirstOrDefault(item =>
                        item.Status == "approved" && item.SchoolId == first.SchoolId);
                    var category = plan is null
                        ? null
                        : PlanCategories(plan).FirstOrDefault(item =>
                            Text(item["code"]) == Text(first.Payload["categoryCode"]));
                    return new JsonObject
                    {
                        ["schoolId"] = first.SchoolId,
                        ["schoolName"] = School(data, first.SchoolId)?.Name ?? "",
                        ["categoryCode"] = Text(first.Payload["categoryCode"]),
                        ["categoryName"] = Text(first.Payload["categoryName"]),
                        ["admittedCount"] = scores.Length,
                        ["planQuota"] = Number(category?["quota"]),
                        ["highestScore"] = scores.Max(),
                        ["cutoffScore"] = scores.Min()
                    };
                })
                .OrderBy(item => Text(item?["schoolName"]), StringComparer.Create(CultureInfo.GetCultureInfo("zh-CN"), false))
                .ThenBy(item => Text(item?["categoryName"]), StringComparer.Create(CultureInfo.GetCultureInfo("zh-CN"), false)),
        ]);
    }

    /// <summary>
    /// Totals a school's plan against its placements and reporting notifications. Quota is the sum
    /// of all category quotas.
    /// </summary>
    private static JsonObject PlanProgress(AdmissionData data, CandidateAdmissionRecord plan)
    {
        var quota = PlanCategories(plan).Sum(item => Number(item["quota"]));
        var placements = Records(data, "placement", plan.ExamId)
            .Where(item => item.SchoolId == plan.SchoolId)
            .ToArray();
        var finals = placements.Where(item => item.Status == "final").ToArray();
        // Sorted by highest round first, then by the newest UpdatedAt string. Unlike
        // ReportingRecord, rows tied to a user are not excluded here.
        var notifications = Records(data, "notification", plan.ExamId)
            .Where(item => item.SchoolId == plan.SchoolId && Text(item.Payload["type"]) == "admission_reporting")
            .OrderByDescending(item => Integer(item.Payload["round"], 1))
            .ThenByDescending(item => item.UpdatedAt, StringComparer.Ordinal)
            .ToArray();
        var rowMap = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        // Walking the list in reverse applies older rounds first, so later rounds overwrite them
        // per placement. For example, a placement that is "missed" in round 1 and "reported" in
        // round 2 ends up as "reported".
        foreach (var notification in notifications.AsEnumerable().Reverse())
        {
            var rows = notification.Payload["rows"] as JsonArray ?? [];
            foreach (var row in rows)
            {
                rowMap[Text(row?["placementId"])] = row;
            }
        }
        // Only final placements are counted, so rows for placements in any other status have no
        // effect.
        var reported = finals.Count(item => Text(rowMap.GetValueOrDefault(item.Id)?["status"]) == "reported");
        var missed = finals.Count(item => Text(rowMap.GetValueOrDefault(item.Id)?["status"]) == "missed");
        // With quota 20, 15 finals, 10 reported and 2 missed, pending is 3, admissionRate 75,
        // reportingRate 50, remainingQuota 5 and reportingGap 10. The status fields come from the
        // newest notification of the highest round, and reportingStatus is "not_started" when
        // there is none.
        return new JsonObject
        {
            ["examId"] = plan.ExamId,
            ["schoolId"] = plan.SchoolId,
            ["totalQuota"] = quota,
            ["placedCount"] = placements.Length,
            ["finalCount"] = finals.Length,
            ["reportedCount"] = reported,
            ["notReportedCount"] = missed,
            ["pendingReportingCount"] = Math.Max(0, finals.Length - reported - missed),
            ["admissionRate"] = Rate(finals.Length, quota),
            ["reportingRate"] = Rate(reported, quota),
            ["remainingQuota"] = Math.Max(0, quota - finals.Length),
            ["reportingGap"] = Math.Max(0, quota - reported),
            ["reportingStatus"] = notifications.FirstOrDefault()?.Status ?? "not_started",
            ["supplementDecision"] = Text(notifications.FirstOrDefault()?.Payload["supplementDecision"]),
            ["reportingUpdatedAt"] = notifications.FirstOrDefault()?.UpdatedAt
        };
    }

    /// <summary>
    /// Returns a copy of each plan category with "used" and "remaining" added, so the plan payload
    /// itself is left unchanged.
    /// </summary>
    private static JsonArray RemainingPlanQuota(AdmissionData data, CandidateAdmissionRecord plan)
    {
        return new JsonArray(PlanCategories(plan).Select(category =>
        {
            var clone = category.DeepClone().AsObject();
            // Counts placements in every status except withdrawn and forfeited, including
            // non-final ones.
            var used = Records(data, "placement", plan.ExamId).Count(item =>
                item.SchoolId == plan.SchoolId &&
                Text(item.Payload["categoryCode"]) == Text(category["code"]) &&
                item.Status is not ("withdrawn" or "forfeited"));
            clone["used"] = used;
            // Clamped at zero. A quota of 5 with 7 used gives remaining 0.
            clone["remaining"] = Math.Max(0, Number(category["quota"]) - used);
            return clone;
        }).ToArray<JsonNode?>());
    }

    /// <summary>
    /// Finds the school-wide notification (UserId null) for one reporting round. If a payload has
    /// no round, it is read with a fallback of 1. When a round has several notifications, the one
    /// with the newest UpdatedAt wins.
    /// </summary>
    private static CandidateAdmissionRecord? ReportingRecord(AdmissionData data, string examId, string schoolId, int round)
    {
        return Records(data, "notification", examId)
            .Where(item => item.SchoolId == schoolId && item.UserId is null && Text(item.Payload["type"]) == "admission_reporting")
            .OrderByDescending(item => Integer(item.Payload["round"], 1))
            .ThenByDescending(item => item.UpdatedAt, StringComparer.Ordinal)
            .FirstOrDefault(item => Integer(item.Payload["round"], 1) == round);
    }

    /// <summary>
    /// Scans notifications from the highest round down and returns the status of the first row
    /// naming this placement.
    /// </summary>
    private static string ReportingStatusCode(AdmissionData data, CandidateAdmissionRecord placement)
    {
        var notifications = Records(data, "notification", placement.ExamId)
            .Where(item => item.SchoolId == placement.SchoolId && Text(item.Payload["type"]) == "admission_reporting")
            .OrderByDescending(item => Integer(item.Payload["round"], 1));
        foreach (var notification in notifications)
        {
            var rows = notification.Payload["rows"] as JsonArray ?? [];
            var row = rows.FirstOrDefault(item => Text(item?["placementId"]) == placement.Id);
            if (row is not null)
            {
                return Text(row["status"]);
            }
        }
        // With no row anywhere, a final placement is "pending" and any other placement gets an
        // empty code.
        return placement.Status == "final" ? "pending" : "";
    }

    /// <summary>
    /// An admin whose AdminLevel is null counts as super. Any other level gets a 403 carrying the
    /// caller's message.
    /// </summary>
    private async Task<ResolvedAdmin> ResolveAsync(string token, string forbidden, CancellationToken cancellationToken)
    {
        var resolved = await ResolveAnyAdminAsync(token, cancellationToken);
        if (resolved.Error is not null)
        {
            return resolved;
        }
        return (resolved.User.AdminLevel ?? "super") == "super"
            ? resolved
            : ResolvedAdmin.Failed(Error(403, forbidden));
    }

    /// <summary>
    /// Passes only school-level admins that have a SchoolId.
    /// </summary>
    private async Task<ResolvedAdmin> ResolveSchoolAsync(string token, CancellationToken cancellationToken)
    {
        var resolved = await ResolveAnyAdminAsync(token, cancellationToken);
        if (resolved.Error is not null)
        {
            return resolved;
        }
        return resolved.User.AdminLevel == "school" && resolved.User.SchoolId is not null
            ? resolved
            : ResolvedAdmin.Failed(Error(403, "只有生源校学校管理员可以确认指标分配资格"));
    }

    /// <summary>
    /// An empty token, an unknown session, and a missing, inactive or archived user all return the
    /// same 401. A valid user without the admin role gets a 403.
    /// </summary>
    private async Task<ResolvedAdmin> ResolveAnyAdminAsync(string token, CancellationToken cancellationToken)
    {
        if (token.Length == 0)
        {
            return ResolvedAdmin.Failed(Error(401, "请先登录"));
        }
        var userId = await authenticationState.GetSessionUserIdAsync(token);
        if (userId is null)
        {
            return ResolvedAdmin.Failed(Error(401, "请先登录"));
        }
        var user = await authenticationRepository.FindUserByIdAsync(userId, cancellationToken);
        if (user is null || !user.Active || user.ArchivedAt is not null)
        {
            return ResolvedAdmin.Failed(Error(401, "请先登录"));
        }
        return user.Role == "admin"
            ? new ResolvedAdmin(user, null)
            : ResolvedAdmin.Failed(Error(403, "当前账号无权执行此操作"));
    }

    /// <summary>
    /// Non-object entries are skipped, and a missing or non-array "categories" value gives an empty
    /// list.
    /// </summary>
    private static IReadOnlyList<JsonObject> PlanCategories(CandidateAdmissionRecord plan)
    {
        return (plan.Payload["categories"] as JsonArray ?? []).OfType<JsonObject>().ToArray();
    }

    /// <summary>
    /// Index is the position among object entries only. Codes are assigned before filtering, so
    /// with inputs A, B (quota 0) and C without a code, the result is A and C with code
    /// "category-3".
    /// </summary>
    private static List<JsonObject> NormalizeCategories(JsonNode? node)
    {
        var values = node as JsonArray ?? [];
        return values.OfType<JsonObject>().Select((item, index) =>
        {
            // Allocations with an empty source school id or a quota at or below zero are dropped.
            // Negative quotas are first clamped to 0 and then removed.
            var allocations = item["indicatorAllocations"] as JsonArray ?? [];
            JsonNode?[] normalizedAllocations = allocations
                .OfType<JsonObject>()
                .Select(allocation => new JsonObject
                {
                    ["sourceSchoolId"] = Clean(Text(allocation["sourceSchoolId"]), 64),
                    ["quota"] = Math.Max(0, Integer(allocation["quota"], 0))
                })
                .Where(allocation => Text(allocation?["sourceSchoolId"]).Length > 0 && Number(allocation?["quota"]) > 0)
                .ToArray();
            return new JsonObject
            {
                ["code"] = Clean(Text(item["code"]), 40) is { Length: > 0 } code ? code : $"category-{index + 1}",
                ["name"] = Clean(Text(item["name"]), 80),
                ["quota"] = Math.Max(0, Integer(item["quota"], 0)),
                ["specialtyCategory"] = Clean(Text(item["specialtyCategory"]), 30),
                ["specialtyType"] = Clean(Text(item["specialtyType"]), 30),
                ["indicatorAllocations"] = new JsonArray(normalizedAllocations)
            };
        }).Where(item => Text(item["name"]).Length > 0 && Number(item["quota"]) > 0).ToList();
    }

    /// <summary>
    /// The payload is deep-cloned because a JsonNode can belong to only one parent, and attaching
    /// the record's own payload would move or reject it.
    /// </summary>
    private static JsonObject RecordJson(CandidateAdmissionRecord item)
    {
        return new JsonObject
        {
            ["id"] = item.Id,
            ["kind"] = item.Kind,
            ["examId"] = item.ExamId,
            ["userId"] = item.UserId,
            ["schoolId"] = item.SchoolId,
            ["status"] = item.Status,
            ["payload"] = item.Payload.DeepClone(),
            ["createdAt"] = item.CreatedAt,
            ["updatedAt"] = item.UpdatedAt
        };
    }

    /// <summary>
    /// totalScore is the sum of the subjects' full scores. The state is "archived" when archivedAt
    /// is present, "upcoming" before registrationStart, "closed" after registrationEnd, and
    /// otherwise "open". A date that fails to parse skips its check.
    /// </summary>
    private static JsonObject PublicExam(OperationalExam exam)
    {
        var value = exam.Data.DeepClone().AsObject();
        value["totalScore"] = exam.Subjects.Sum(item => Number(item["fullScore"]));
        var now = DateTimeOffset.UtcNow;
        value["registrationState"] = exam.Data["archivedAt"] is not null
            ? "archived"
            : TryDate(Text(exam.Data["registrationStart"]), out var start) && now < start
                ? "upcoming"
                : TryDate(Text(exam.Data["registrationEnd"]), out var end) && now > end
                    ? "closed"
                    : "open";
        return value;
    }

    /// <summary>
    /// Returns null when no school has the id. AdmissionCutoffRows turns that into an empty name.
    /// </summary>
    private static AdminSchool? School(AdmissionData data, string id) => data.Directory.Schools.FirstOrDefault(item => item.Id == id);
    private static JsonObject SchoolJson(AdminSchool item) => new()
    {
        ["id"] = item.Id,
        ["name"] = item.Name,
        ["code"] = item.Code,
        ["address"] = item.Address,
        ["isSourceSchool"] = item.IsSourceSchool,
        ["isAdmissionSchool"] = item.IsAdmissionSchool,
        ["active"] = item.Active
    };

    /// <summary>
    /// adminLevel is set only for admins, defaulting to "super", and archival is exposed as a
    /// boolean rather than a timestamp.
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
        ["archived"] = item.ArchivedAt is not null
    };

    /// <summary>
    /// A plan with empty id, status and timestamps and no categories. PlanProgress on it reports
    /// quota 0 with rates of 0.
    /// </summary>
    private static CandidateAdmissionRecord EmptyPlan(string examId, string schoolId)
    {
        return new CandidateAdmissionRecord("", "plan", examId, null, schoolId, "",
            new JsonObject { ["categories"] = new JsonArray() }, "", "");
    }

    /// <summary>
    /// The share of the quota as a percentage with one decimal; an empty quota gives 0.
    /// </summary>
    private static double Rate(int count, double quota) => quota <= 0 ? 0 : Math.Round(count * 100d / quota, 1, MidpointRounding.AwayFromZero);
}
