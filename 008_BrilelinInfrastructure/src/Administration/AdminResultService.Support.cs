/*
 * Helpers for the admin result service: ResolveAsync turns a session token into an active admin
 * account, and InScope limits that admin to profiles in their school or class. The rest builds
 * search text from prebuilt lookups, clamps paging, and turns results, exams, workflow instances
 * and users into JsonObject payloads. SelectAssignee picks the least-loaded matching admin from a
 * batch snapshot. Values read from loosely typed JSON are converted by the Number, Integer and
 * JsBoolean helpers, which never throw and fall back to NaN, a default or JavaScript-style
 * truthiness.
 */
using System.Buffers;
using System.Globalization;
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Caching;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminResultService : IAdminResultService
{
    /// <summary>
    /// Checks run cheapest first and stop at the first failure, so the repository is only queried
    /// for a live session. An unknown session, a missing user, an inactive user and an archived
    /// user all produce the same 401 error. A success carries the user and no error.
    /// </summary>
    private async Task<ResolvedAdmin> ResolveAsync(
        string token,
        bool superOnly,
        CancellationToken cancellationToken)
    {
        // The token must be non-null; an empty token fails without touching session state.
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

        if (user.Role is not "admin")
        {
            return ResolvedAdmin.Failed(Error(403, "当前账号无权执行此操作"));
        }

        // Level treats a null AdminLevel as "super", so such an admin passes this check.
        if (superOnly && Level(user) is not "super")
        {
            return ResolvedAdmin.Failed(Error(403, "当前账号无权执行此操作"));
        }

        return new ResolvedAdmin(user, null);
    }

    /// <summary>
    /// A super admin sees every profile. A school admin needs a SchoolId equal to the profile's,
    /// and any other level is matched on ClassId. An admin missing the id their level needs sees
    /// nothing. For example, a class admin with ClassId "c1" matches only profiles whose ClassId is
    /// "c1".
    /// </summary>
    private static bool InScope(AuthenticationUser user, OperationalProfile profile) =>
        Level(user) switch
        {
            "super" => true,
            "school" when user.SchoolId is not null => profile.SchoolId == user.SchoolId,
            "school" => false,
            _ when user.ClassId is not null => profile.ClassId == user.ClassId,
            _ => false
        };

    /// <summary>
    /// Anything under "subjectIds" that is not a JSON array yields an empty set. Items whose text
    /// is empty are dropped, and duplicates collapse under ordinal comparison.
    /// </summary>
    private static HashSet<string> SubjectIds(OperationalRegistration registration)
    {
        if (registration.Data["subjectIds"] is not JsonArray subjectIds)
        {
            return [];
        }

        return subjectIds
            .Select(Text)
            .Where(item => item.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Builds one space-separated string for free-text search. A missing registration, profile,
    /// account, class or subject leaves a null part, which string.Join writes as empty, so the text
    /// may hold runs of spaces.
    /// </summary>
    private static string ResultSearchText(
        ResultLookups lookups,
        OperationalExam exam,
        AdminWorkflowResult result)
    {
        var registration = lookups.RegistrationById.GetValueOrDefault(result.RegistrationId);
        var profile = registration is null ? null : lookups.ProfileByUserId.GetValueOrDefault(registration.UserId);
        var account = registration is null ? null : lookups.AccountByUserId.GetValueOrDefault(registration.UserId);
        var klass = profile?.ClassId is null ? null : lookups.ClassById.GetValueOrDefault(profile.ClassId);
        // The exam's subject is matched by comparing the text of its "id" with the result's
        // SubjectId; no match leaves the subject name empty.
        var subject = exam.Subjects.FirstOrDefault(item => Text(item["id"]) == result.SubjectId);
        return string.Join(
            ' ',
            account?.CandidateNumber,
            account?.DisplayName,
            Text(profile?.Data["name"]),
            Text(profile?.Data["school"]),
            klass?.Name,
            Text(subject?["name"]),
            Text(exam.Data["code"]),
            Text(exam.Data["name"]));
    }

    /// <summary>
    /// Same shape as ResultSearchText but for a registration, adding the specialty fields in place
    /// of subject and exam details.
    /// </summary>
    private static string RegistrationSearchText(ResultLookups lookups, OperationalRegistration registration)
    {
        var profile = lookups.ProfileByUserId.GetValueOrDefault(registration.UserId);
        var account = lookups.AccountByUserId.GetValueOrDefault(registration.UserId);
        var klass = profile?.ClassId is null ? null : lookups.ClassById.GetValueOrDefault(profile.ClassId);
        return string.Join(
            ' ',
            account?.CandidateNumber,
            account?.DisplayName,
            Text(profile?.Data["name"]),
            Text(profile?.Data["school"]),
            klass?.Name,
            Text(profile?.Data["specialtyCategory"]),
            Text(profile?.Data["specialtyType"]));
    }

    /// <summary>
    /// Only 20, 50 or 100 are accepted as page sizes; anything else becomes 50. TotalPages is at
    /// least 1, so an empty list still reports one page. Example: total 101 at size 50 gives 3
    /// pages; a requested page of 7 clamps to 3 with offset 100, and page 0 clamps to 1.
    /// </summary>
    private static PageResult Page(int total, int requestedPage, int requestedPageSize, string key)
    {
        var pageSize = requestedPageSize is 20 or 50 or 100
            ? requestedPageSize
            : 50;
        var totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)pageSize));
        var page = Math.Min(Math.Max(1, requestedPage), totalPages);
        return new PageResult(
            page,
            pageSize,
            total,
            totalPages,
            (page - 1) * pageSize,
            new JsonObject
            {
                ["page"] = page,
                ["pageSize"] = pageSize,
                ["total"] = total,
                ["totalPages"] = totalPages,
                ["key"] = key
            });
    }

    /// <summary>
    /// Emits only stored result fields; the rank and qualification values that ApplyMetric sets are
    /// not included.
    /// </summary>
    private static JsonObject RawResultJson(AdminWorkflowResult result) =>
        new()
        {
            ["id"] = result.Id,
            ["registrationId"] = result.RegistrationId,
            ["subjectId"] = result.SubjectId,
            ["score"] = result.Score,
            ["grade"] = result.Grade,
            ["published"] = result.Published,
            ["updatedAt"] = result.UpdatedAt,
            ["publishedAt"] = result.PublishedAt
        };

    /// <summary>
    /// Works on a deep clone so the added fields never change exam.Data. TotalScore sums each
    /// subject's "fullScore" as read by Number.
    /// </summary>
    private static JsonObject PublicExamJson(OperationalExam exam)
    {
        var result = exam.Data.DeepClone().AsObject();
        result["totalScore"] = exam.Subjects.Sum(item => Number(item["fullScore"]));
        var now = DateTimeOffset.UtcNow;
        // Strings without an offset are read as UTC. A start that cannot be parsed becomes
        // MinValue, so the exam is never "upcoming".
        var start = DateTimeOffset.TryParse(
            Text(exam.Data["registrationStart"]),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var parsedStart)
            ? parsedStart
            : DateTimeOffset.MinValue;
        // An end that cannot be parsed also becomes MinValue, so any later moment counts as past
        // it and the state is "closed".
        var end = DateTimeOffset.TryParse(
            Text(exam.Data["registrationEnd"]),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var parsedEnd)
            ? parsedEnd
            : DateTimeOffset.MinValue;
        // Precedence is archived, then upcoming, then closed; "open" covers start through end
        // inclusive.
        result["registrationState"] = exam.Data["archivedAt"] is not null
            ? "archived"
            : now < start
                ? "upcoming"
                : now > end
                    ? "closed"
                    : "open";
        return result;
    }

    /// <summary>
    /// Reports the injected cache's enabled flag and status text.
    /// </summary>
    private JsonObject CacheStatus() =>
        new()
        {
            ["enabled"] = cache.Enabled,
            ["status"] = cache.Status
        };

    /// <summary>
    /// Looks up the metric whose ResultId equals the result's Id; the first match wins.
    /// </summary>
    private static AdminWorkflowResult ApplyMetric(
        AdminWorkflowResult result,
        AdminResultCalculation calculation) =>
        ApplyMetric(result, calculation.Metrics.FirstOrDefault(item => item.ResultId == result.Id));

    /// <summary>
    /// With no metric the same result is returned. Otherwise a copy is made with every computed
    /// field overwritten, including nulls from the metric.
    /// </summary>
    private static AdminWorkflowResult ApplyMetric(AdminWorkflowResult result, AdminResultMetric? metric) =>
        metric is null
            ? result
            : result with
            {
                Grade = metric.Grade,
                Rank = metric.Rank,
                CohortSize = metric.CohortSize,
                RankPercent = metric.RankPercent,
                Qualified = metric.Qualified,
                PassScore = metric.PassScore,
                CutoffRank = metric.CutoffRank
            };

    /// <summary>
    /// Upserts by Id: the first entry with the same Id is replaced in place, otherwise the result
    /// is appended at the end.
    /// </summary>
    private static void Replace(List<AdminWorkflowResult> results, AdminWorkflowResult result)
    {
        var index = results.FindIndex(item => item.Id == result.Id);
        if (index >= 0)
        {
            results[index] = result;
        }
        else
        {
            results.Add(result);
        }
    }

    /// <summary>
    /// Category and type are mapped on their own and not checked against each other, so "arts" with
    /// "basketball" still yields a combined label. If either is unknown, the fallback label is
    /// returned.
    /// </summary>
    private static string SpecialtyLabel(string category, string type)
    {
        var categoryLabel = category switch
        {
            "sports" => "体育",
            "arts" => "艺术",
            _ => ""
        };
        var typeLabel = type switch
        {
            "track_field" => "田径",
            "basketball" => "篮球",
            "football" => "足球",
            "volleyball" => "排球",
            "table_tennis" => "乒乓球",
            "badminton" => "羽毛球",
            "swimming" => "游泳",
            "martial_arts" => "武术",
            "vocal_music" => "声乐",
            "instrumental_music" => "器乐",
            "dance" => "舞蹈",
            "fine_arts" => "美术",
            "calligraphy" => "书法",
            "broadcasting" => "播音主持",
            "drama" => "戏剧表演",
            _ => ""
        };
        return categoryLabel.Length > 0 && typeLabel.Length > 0
            ? categoryLabel + "·" + typeLabel
            : "普通生";
    }

    /// <summary>
    /// Candidates must be active admins whose AdminLevel equals level exactly. A null AdminLevel
    /// does not match "super" here, unlike Level. School and class candidates also need the
    /// profile's ids present and equal to their own, and an unknown level yields no candidates.
    /// Returns null when none qualify.
    /// </summary>
    private static AdminUser? SelectAssignee(
        AdminAccountBatchSnapshot snapshot,
        string level,
        OperationalProfile profile)
    {
        var candidates = snapshot.Users.Where(item =>
            item.Role == "admin" &&
            item.Active &&
            item.AdminLevel == level &&
            (level switch
            {
                "super" => true,
                "school" => profile.SchoolId is not null && item.SchoolId == profile.SchoolId,
                "class" => profile.SchoolId is not null &&
                           profile.ClassId is not null &&
                           item.SchoolId == profile.SchoolId &&
                           item.ClassId == profile.ClassId,
                _ => false
            }));
        // Counts pending instances per assignee; instances without an assignee are ignored.
        var pending = snapshot.Instances
            .Where(item => item.Status == "pending" && item.AssigneeId is not null)
            .GroupBy(item => item.AssigneeId!)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        // Counts every action that handed work to each admin, whatever the instance's current
        // state.
        var assigned = snapshot.Actions
            .Where(item => item.ToAssigneeId is not null)
            .GroupBy(item => item.ToAssigneeId!)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        // Prefers the fewest pending instances, then the fewest hand-offs received, then the
        // earliest CreatedAt compared as ordinal text, then the lowest Id, so ties resolve the
        // same way each time.
        return candidates
            .OrderBy(item => pending.GetValueOrDefault(item.Id))
            .ThenBy(item => assigned.GetValueOrDefault(item.Id))
            .ThenBy(item => item.CreatedAt, StringComparer.Ordinal)
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// Under the "rank_percent" rule the text shows the subject's passValue percent with the
    /// current rank and cutoff rank. Any other rule shows the fixed pass score, with 0 when
    /// PassScore is null.
    /// </summary>
    private static string PassConclusion(JsonObject? subject, AdminWorkflowResult result) =>
        Text(subject?["passRule"]) == "rank_percent"
            ? $"排名前 {AdminResultStatistics.Format(Number(subject?["passValue"]))}%（当前第 {result.Rank} 名，截止第 {result.CutoffRank} 名）"
            : $"固定及格线 {AdminResultStatistics.Format(result.PassScore ?? 0)} 分";

    /// <summary>
    /// ExtraAction is appended after the snapshot's actions for this instance without being checked
    /// against its InstanceId. A missing workflow gives a fallback name, an empty step list and a
    /// null current step.
    /// </summary>
    private static JsonObject WorkflowJson(
        AdminAccountBatchSnapshot snapshot,
        AccountWorkflowInstance instance,
        AccountWorkflowAction? extraAction = null)
    {
        var workflow = snapshot.Workflows.FirstOrDefault(item => item.Id == instance.WorkflowId);
        var assignee = snapshot.Users.FirstOrDefault(item => item.Id == instance.AssigneeId);
        var actions = snapshot.Actions
            .Where(item => item.InstanceId == instance.Id)
            .Concat(extraAction is null ? [] : [extraAction])
            .Select(item => ActionJson(snapshot, item))
            .ToArray();
        return new JsonObject
        {
            ["id"] = instance.Id,
            ["workflowId"] = instance.WorkflowId,
            ["businessType"] = instance.BusinessType,
            ["businessId"] = instance.BusinessId,
            ["status"] = instance.Status,
            ["currentStep"] = instance.CurrentStep,
            ["assigneeId"] = instance.AssigneeId,
            ["createdAt"] = instance.CreatedAt,
            ["completedAt"] = instance.CompletedAt,
            ["workflowName"] = workflow?.Name ?? "未命名流程",
            ["steps"] = new JsonArray((workflow?.Steps ?? []).Select(StepJson).ToArray()),
            ["currentStepDetail"] = workflow?.Steps
                .FirstOrDefault(item => item.Position == instance.CurrentStep) is { } step
                ? StepJson(step)
                : null,
            ["assignee"] = assignee is null ? null : SafeUser(assignee),
            ["actions"] = new JsonArray(actions)
        };
    }

    private static JsonObject StepJson(AccountWorkflowStep item) =>
        new()
        {
            ["id"] = item.Id,
            ["name"] = item.Name,
            ["adminLevel"] = item.AdminLevel,
            ["position"] = item.Position
        };

    /// <summary>
    /// Names come from snapshot users. An unknown actor shows the fallback system name, and unknown
    /// from or to assignees show an empty string.
    /// </summary>
    private static JsonObject ActionJson(AdminAccountBatchSnapshot snapshot, AccountWorkflowAction item) =>
        new()
        {
            ["id"] = item.Id,
            ["instanceId"] = item.InstanceId,
            ["actorId"] = item.ActorId,
            ["action"] = item.Action,
            ["note"] = item.Note,
            ["fromAssigneeId"] = item.FromAssigneeId,
            ["toAssigneeId"] = item.ToAssigneeId,
            ["createdAt"] = item.CreatedAt,
            ["actorName"] = snapshot.Users
                .FirstOrDefault(user => user.Id == item.ActorId)?.DisplayName ?? "系统",
            ["fromAssigneeName"] = snapshot.Users
                .FirstOrDefault(user => user.Id == item.FromAssigneeId)?.DisplayName ?? "",
            ["toAssigneeName"] = snapshot.Users
                .FirstOrDefault(user => user.Id == item.ToAssigneeId)?.DisplayName ?? ""
        };

    /// <summary>
    /// AdminLevel is null for non-admins and defaults to "super" for admins without one, in line
    /// with Level. Archived is sent as a flag rather than a timestamp.
    /// </summary>
    private static JsonObject SafeUser(AdminUser item) =>
        new()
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
    /// A null AdminLevel counts as "super" everywhere this helper is used.
    /// </summary>
    private static string Level(AuthenticationUser user) => user.AdminLevel ?? "super";

    /// <summary>
    /// Follows JavaScript truthiness. Null is false, a boolean is itself, a string is true when
    /// non-empty (so "0" is true), a number is true when non-zero and not NaN, and arrays or
    /// objects are true. Booleans are tried first, so true never reaches the number branch.
    /// </summary>
    private static bool JsBoolean(JsonNode? node) =>
        node switch
        {
            null => false,
            JsonValue value when value.TryGetValue<bool>(out var boolean) => boolean,
            JsonValue value when value.TryGetValue<string>(out var text) => text.Length > 0,
            JsonValue value when value.TryGetValue<double>(out var number) => number != 0 && !double.IsNaN(number),
            _ => true
        };

    /// <summary>
    /// Parses the Text rendering of the node with the invariant culture and returns NaN on failure.
    /// Callers must handle NaN.
    /// </summary>
    private static double Number(JsonNode? node) =>
        double.TryParse(Text(node), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : double.NaN;

    /// <summary>
    /// Accepts only whole numbers in the invariant culture; "3.5", empty text or an out-of-range
    /// value returns the fallback, 0 by default.
    /// </summary>
    private static int Integer(JsonNode? node, int fallback = 0) =>
        int.TryParse(Text(node), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
}
