/*
 * Handles exam creation, editing and archiving for super-level administrators and answers each
 * call with an HTTP-style status plus a JSON body. Each public method first resolves the session
 * to a super admin, then reads the current exams and registrations from the operational snapshot.
 * Request JSON is normalized through the small Text/Number/Clean helpers into immutable
 * ManagedExam and ManagedSubject records. It then validates the scoring rules with ValidateScoring
 * and hands the record and an audit entry to the repository. Archiving also loads result and
 * workflow snapshots so that it can refuse while score appeals are still pending.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;

namespace Brilelin.Infrastructure.Administration;

internal sealed class AdminExamManagementService(
    IAuthenticationStateStore authenticationState,
    AuthenticationRepository authenticationRepository,
    AdminOperationalSnapshotLoader operationalSnapshotLoader,
    AdminAccountBatchSnapshotLoader workflowSnapshotLoader,
    AdminWorkflowResultSnapshotLoader resultSnapshotLoader,
    AdminExamRepository repository) : IAdminExamManagementService
{
    /// <summary>
    /// Exam-level pass policies; subject_scores exists only here, while per-subject rules use the
    /// smaller SubjectPassRules set.
    /// </summary>
    private static readonly HashSet<string> PassPolicies = ["fixed_score", "rank_percent", "subject_scores", "none"];
    private static readonly HashSet<string> SubjectPassRules = ["fixed_score", "rank_percent", "none"];

    public async Task<AdminEndpointResult> CreateAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken)
    {
        // Every public entry point starts with this check, and any 401/403 result is returned
        // unchanged before the body is read.
        var access = await ResolveSuperAsync(sessionToken, cancellationToken);
        if (access.Error is not null) return access.Error;
        var user = access.User!;

        var name = Clean(Text(body["name"]), 100);
        // Dates are required via JsBoolean rather than Text, so an empty string, false, 0 or a
        // missing key all count as absent.
        if (name.Length == 0 || !JsBoolean(body["registrationStart"]) || !JsBoolean(body["registrationEnd"]) || !JsBoolean(body["examStart"]) || !JsBoolean(body["examEnd"]))
        {
            return Error(400, "请完整填写考试名称和关键日期");
        }

        var examStart = Text(body["examStart"]);
        var subjects = NormalizeSubjects(body["subjects"], examStart);
        var requestedPolicy = Text(body["passPolicy"]);
        // score_ratio is accepted as an alias and stored as rank_percent; any other unknown policy
        // falls back to rank_percent on the next line.
        if (requestedPolicy == "score_ratio") requestedPolicy = "rank_percent";
        var passPolicy = PassPolicies.Contains(requestedPolicy) ? requestedPolicy : "rank_percent";
        // subject_scores and none force passValue to 0. Otherwise a missing passValue defaults to
        // 60, and a present but unparseable one becomes NaN, which ValidateScoring rejects.
        var passValue = passPolicy is "subject_scores" or "none" ? 0 : NumberOr(body["passValue"], 60);
        var error = ValidateScoring(subjects, passPolicy, passValue);
        if (error.Length > 0) return Error(400, error);

        var snapshot = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        var code = Clean(Text(body["code"]), 30);
        if (code.Length == 0)
        {
            // The generated code counts every exam in the snapshot, so 4 existing exams give
            // EX-<local year>-05. The :00 format pads to two digits but does not cap, so 123 stays
            // 123.
            code = $"EX-{DateTime.Now.Year}-{snapshot.Exams.Count + 1:00}";
        }

        // On create, the status can only be published or draft; any other value yields draft.
        var status = Text(body["status"]) == "published" ? "published" : "draft";
        // The admit-download window defaults to registrationEnd through examStart when those
        // fields are falsy.
        var exam = new ManagedExam(
            Uid("exam"), code, name, Clean(Text(body["description"]), 500),
            Text(body["registrationStart"]), Text(body["registrationEnd"]),
            examStart, Text(body["examEnd"]),
            JsBoolean(body["admitDownloadStart"]) ? Text(body["admitDownloadStart"]) : Text(body["registrationEnd"]),
            JsBoolean(body["admitDownloadEnd"]) ? Text(body["admitDownloadEnd"]) : examStart,
            Clean(Text(body["location"]), 100), passPolicy, passValue, status, null, null,
            NowIso(), subjects);

        await repository.CreateAsync(exam, Audit(user, "创建考试", $"{exam.Name} · {subjects.Count} 个科目"), cancellationToken);
        var body2 = ExamJson(exam);
        // Both archive fields are null for a new exam, so they are dropped from the create
        // response.
        body2.Remove("archivedAt"); body2.Remove("archivedBy");
        return Result(201, new JsonObject { ["ok"] = true, ["exam"] = body2 });
    }

    public async Task<AdminEndpointResult> UpdateAsync(string sessionToken, string examId, JsonObject body, CancellationToken cancellationToken)
    {
        var access = await ResolveSuperAsync(sessionToken, cancellationToken);
        if (access.Error is not null) return access.Error;
        var user = access.User!;

        var snapshot = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        var source = snapshot.Exams.FirstOrDefault(item => item.Id == examId);
        if (source is null) return Error(404, "考试不存在");

        // The operational JSON is converted into the record so that edits can be applied with
        // with-expressions.
        var exam = FromOperational(source);
        if (exam.ArchivedAt is not null) return Error(409, "该考试已归档，所有配置和成绩均已锁定");

        var settingKeys = new[] { "code", "name", "description", "location", "registrationStart", "registrationEnd", "examStart", "examEnd", "admitDownloadStart", "admitDownloadEnd" };
        // The draft check uses the stored status, before the requested status is applied below. A
        // published exam therefore cannot be edited and switched to draft in the same request; the
        // status must be changed first.
        if ((settingKeys.Any(body.ContainsKey) || body.ContainsKey("subjects") || body.ContainsKey("passPolicy") || body.ContainsKey("passValue")) && exam.Status != "draft")
        {
            return Error(409, "请先将考试撤回为草稿后再编辑");
        }

        var status = Text(body["status"]);
        // A status-only change is allowed in any state; values other than the three listed are
        // ignored without error.
        if (status is "draft" or "published" or "closed") exam = exam with { Status = status };

        foreach (var key in settingKeys.Where(body.ContainsKey))
        {
            // Every edited setting is trimmed and capped at 100 characters, or 500 for
            // description. An explicit null becomes an empty string, which the required-field
            // check below rejects for name and dates.
            var value = Clean(Text(body[key]), key == "description" ? 500 : 100);
            exam = key switch
            {
                "code" => exam with { Code = value },
                "name" => exam with { Name = value },
                "description" => exam with { Description = value },
                "location" => exam with { Location = value },
                "registrationStart" => exam with { RegistrationStart = value },
                "registrationEnd" => exam with { RegistrationEnd = value },
                "examStart" => exam with { ExamStart = value },
                "examEnd" => exam with { ExamEnd = value },
                "admitDownloadStart" => exam with { AdmitDownloadStart = value },
                "admitDownloadEnd" => exam with { AdmitDownloadEnd = value },
                _ => exam,
            };
        }

        if (body.ContainsKey("passPolicy"))
        {
            var policy = Text(body["passPolicy"]);
            if (policy == "score_ratio") policy = "rank_percent";
            // An unrecognized policy is silently ignored, and the stored policy remains.
            if (PassPolicies.Contains(policy)) exam = exam with { PassPolicy = policy };
        }
        // An explicit null clears passValue to 0, while unparseable text becomes NaN and fails
        // validation for fixed_score and rank_percent.
        if (body.ContainsKey("passValue")) exam = exam with { PassValue = body["passValue"] is null ? 0 : Number(body["passValue"]) };

        var hasRegistrations = false;
        if (body.ContainsKey("subjects"))
        {
            // Subjects are frozen once any registration references this exam, because a
            // replacement list generates new subject ids.
            if (snapshot.Registrations.Any(item => item.ExamId == exam.Id))
            {
                return Error(409, "已有报名记录，不能修改考试科目");
            }
            exam = exam with { Subjects = NormalizeSubjects(body["subjects"], exam.ExamStart) };
            // This flag is set whenever the subject list was replaced, and it is passed to the
            // repository alongside the exam.
            hasRegistrations = true;
        }

        // Validation runs on the merged record, so changing only passPolicy or passValue is still
        // checked against the existing subjects and their total score.
        var scoringError = ValidateScoring(exam.Subjects, exam.PassPolicy, exam.PassValue);
        if (scoringError.Length > 0) return Error(400, scoringError);
        if (exam.Name.Length == 0 || exam.RegistrationStart.Length == 0 || exam.RegistrationEnd.Length == 0 || exam.ExamStart.Length == 0 || exam.ExamEnd.Length == 0)
        {
            return Error(400, "请完整填写考试名称和关键日期");
        }
        if (exam.Status == "published" && exam.Subjects.Count == 0) return Error(400, "请先配置考试科目再发布");

        await repository.UpdateAsync(exam, hasRegistrations, Audit(user, "更新考试", exam.Name + " · 状态 " + exam.Status), cancellationToken);
        return Success(new JsonObject { ["ok"] = true, ["exam"] = ExamJson(exam) });
    }

    public async Task<AdminEndpointResult> ArchiveAsync(string sessionToken, string examId, CancellationToken cancellationToken)
    {
        var access = await ResolveSuperAsync(sessionToken, cancellationToken);
        if (access.Error is not null) return access.Error;
        var user = access.User!;

        var operational = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        var source = operational.Exams.FirstOrDefault(item => item.Id == examId);
        if (source is null) return Error(404, "考试不存在");

        var exam = FromOperational(source);
        if (exam.ArchivedAt is not null) return Error(409, "该考试已经归档，归档操作不可撤销");

        var results = await resultSnapshotLoader.LoadAsync(cancellationToken);
        // Results are attributed to this exam through their registration. A result whose
        // registration is missing from the snapshot does not match and is not counted.
        var resultIds = results
            .Where(result => operational.Registrations.FirstOrDefault(item => item.Id == result.RegistrationId)?.ExamId == exam.Id)
            .Select(result => result.Id)
            .ToHashSet(StringComparer.Ordinal);
        var accountSnapshot = await workflowSnapshotLoader.LoadAsync(cancellationToken);
        // Only pending score_appeal workflow instances whose BusinessId is one of this exam's
        // result ids block archiving.
        var pendingAppeals = accountSnapshot.Instances.Count(item => item.BusinessType == "score_appeal" && item.Status == "pending" && resultIds.Contains(item.BusinessId));
        if (pendingAppeals > 0) return Error(409, $"本场还有 {pendingAppeals} 项成绩复议待处理，请先办结后再归档");

        // Archiving always forces the status to closed and stamps the archive time and the acting
        // admin; UpdateAsync rejects every later change to an archived exam with 409.
        var archived = exam with { ArchivedAt = NowIso(), ArchivedBy = user.Id, Status = "closed" };
        await repository.ArchiveAsync(archived, Audit(user, "归档考试并永久锁定成绩", archived.Name + " · " + archived.Code), cancellationToken);

        var response = ExamJson(archived);
        // totalScore is added only to this response; for example, subjects with full scores of 150
        // and 100 give 250.
        response["totalScore"] = archived.Subjects.Sum(item => item.FullScore);
        response["registrationState"] = "archived";
        return Success(new JsonObject { ["ok"] = true, ["exam"] = response, ["message"] = "考试已归档，全部成绩已永久锁定" });
    }

    private static IReadOnlyList<ManagedSubject> NormalizeSubjects(JsonNode? input, string examStart)
    {
        // A non-array value is split on both the ASCII comma and the full-width comma, so
        // "Math，Physics" yields two plain-string subjects.
        IEnumerable<JsonNode?> source = input is JsonArray array
            ? array
            : Text(input).Split(new[] { ',', '，' }).Select(value => (JsonNode?)JsonValue.Create(value));
        var result = new List<ManagedSubject>();
        var order = 0;
        foreach (var item in source)
        {
            var isObject = item is JsonObject;
            var values = item as JsonObject;
            var name = Clean(Text(isObject ? values?["name"] : item), 50);
            // Entries whose trimmed name is empty are skipped, and they do not consume an order
            // number.
            if (name.Length == 0) continue;
            // Plain-string entries get a full score of 150. Object entries use their fullScore
            // value, or 0 if it is explicitly null. An object without the key gets NaN, which
            // ValidateScoring then rejects.
            var fullScore = isObject ? values!.ContainsKey("fullScore") ? values["fullScore"] is null ? 0 : Number(values["fullScore"]) : double.NaN : 150;
            // For string entries values is null, so the rule text is empty and falls back to
            // fixed_score.
            var requestedRule = Text(values?["passRule"]);
            if (requestedRule == "score_ratio") requestedRule = "rank_percent";
            var passRule = SubjectPassRules.Contains(requestedRule) ? requestedRule : "fixed_score";
            var explicitPassValue = values?["passValue"] ?? values?["passScore"];
            // passValue falls back to passScore and then to 60% of the full score. For example, a
            // fullScore of 150 with no explicit value gives 90; the none rule always yields 0.
            var passValue = passRule == "none" ? 0 : explicitPassValue is null ? fullScore * 0.6 : Number(explicitPassValue);
            // passScore is kept only for fixed_score, rounded to two decimals with midpoints away
            // from zero; the other rules store null.
            double? passScore = passRule == "fixed_score" ? Math.Round(passValue, 2, MidpointRounding.AwayFromZero) : null;
            var date = Clean(Text(values?["date"]), 10);
            var start = Clean(Text(values?["start"]), 5);
            var end = Clean(Text(values?["end"]), 5);
            result.Add(new ManagedSubject(
                Uid("sub"), name, date.Length == 0 ? examStart[..Math.Min(10, examStart.Length)] : date,
                start.Length == 0 ? "09:00" : start, end.Length == 0 ? "11:00" : end,
                values?["fee"] is null ? 0 : Number(values["fee"]), fullScore, passRule, passValue, passScore, ++order));
        }
        return result;
    }

    /// <summary>
    /// Returns the message for the first rule that fails, or an empty string when everything
    /// passes; callers test only the length.
    /// </summary>
    private static string ValidateScoring(IReadOnlyList<ManagedSubject> subjects, string passPolicy, double passValue)
    {
        if (subjects.Count == 0) return "请至少添加一个考试科目";
        // Full scores must lie in (0, 1000]; NaN and infinity fail the IsFinite test.
        if (subjects.Any(item => !double.IsFinite(item.FullScore) || item.FullScore <= 0 || item.FullScore > 1000)) return "科目满分必须大于 0 且不超过 1000";
        if (subjects.Any(item => !SubjectPassRules.Contains(item.PassRule))) return "请选择有效的单科合格线计算方式";
        if (subjects.Any(item => item.PassRule == "fixed_score" && (!double.IsFinite(item.PassValue) || item.PassValue < 0 || item.PassValue > item.FullScore))) return "固定单科合格分必须在 0 与该科满分之间";
        if (subjects.Any(item => item.PassRule == "rank_percent" && (!double.IsFinite(item.PassValue) || item.PassValue <= 0 || item.PassValue > 100))) return "单科排名比例必须大于 0 且不超过 100%";
        if (subjects.Any(item => !double.IsFinite(item.Fee) || item.Fee < 0 || item.Fee > 100000)) return "科目费用必须在有效范围内";
        if (!PassPolicies.Contains(passPolicy)) return "请选择有效的合格线策略";
        var total = subjects.Sum(item => item.FullScore);
        // A fixed overall line is bounded by the sum of the subjects' full scores. For example,
        // 150 plus 100 allows 0 to 250, and the bound is shown in the message through Format.
        if (passPolicy == "fixed_score" && (!double.IsFinite(passValue) || passValue < 0 || passValue > total)) return $"固定合格线必须在 0 与总分 {Format(total)} 之间";
        if (passPolicy == "rank_percent" && (!double.IsFinite(passValue) || passValue <= 0 || passValue > 100)) return "排名比例必须大于 0 且不超过 100";
        return "";
    }

    /// <summary>
    /// Reads the same keys that ExamJson and SubjectJson write. A subject without an order gets its
    /// 1-based position, and a missing passValue reads as NaN.
    /// </summary>
    private static ManagedExam FromOperational(OperationalExam source)
    {
        var values = source.Data;
        return new ManagedExam(source.Id, Text(values["code"]), Text(values["name"]), Text(values["description"]),
            Text(values["registrationStart"]), Text(values["registrationEnd"]), Text(values["examStart"]), Text(values["examEnd"]),
            Text(values["admitDownloadStart"]), Text(values["admitDownloadEnd"]), Text(values["location"]),
            Text(values["passPolicy"]), Number(values["passValue"]), Text(values["status"]),
            OptionalText(values["archivedAt"]), OptionalText(values["archivedBy"]), Text(values["createdAt"]),
            source.Subjects.Select((item, index) => new ManagedSubject(
                Text(item["id"]), Text(item["name"]), Text(item["date"]), Text(item["start"]), Text(item["end"]),
                Number(item["fee"]), Number(item["fullScore"]), Text(item["passRule"]), Number(item["passValue"]),
                OptionalNumber(item["passScore"]), (int)NumberOr(item["order"], index + 1))).ToArray());
    }

    private static JsonObject ExamJson(ManagedExam item) => new()
    {
        ["id"] = item.Id, ["code"] = item.Code, ["name"] = item.Name, ["description"] = item.Description,
        ["registrationStart"] = item.RegistrationStart, ["registrationEnd"] = item.RegistrationEnd,
        ["examStart"] = item.ExamStart, ["examEnd"] = item.ExamEnd,
        ["admitDownloadStart"] = item.AdmitDownloadStart, ["admitDownloadEnd"] = item.AdmitDownloadEnd,
        ["location"] = item.Location, ["passPolicy"] = item.PassPolicy, ["passValue"] = item.PassValue,
        ["status"] = item.Status, ["archivedAt"] = item.ArchivedAt, ["archivedBy"] = item.ArchivedBy,
        ["subjects"] = new JsonArray(item.Subjects.Select(SubjectJson).ToArray()), ["createdAt"] = item.CreatedAt,
    };

    private static JsonObject SubjectJson(ManagedSubject item) => new()
    {
        ["id"] = item.Id, ["name"] = item.Name, ["date"] = item.Date, ["start"] = item.Start, ["end"] = item.End,
        ["fee"] = item.Fee, ["fullScore"] = item.FullScore, ["passRule"] = item.PassRule, ["passValue"] = item.PassValue,
        ["passScore"] = item.PassScore, ["order"] = item.Order,
    };

    /// <summary>
    /// An empty token, an unknown session, or a missing, inactive or archived user all give 401. A
    /// non-admin gets 403, and a null AdminLevel is treated as super.
    /// </summary>
    private async Task<ResolvedAdmin> ResolveSuperAsync(string token, CancellationToken cancellationToken)
    {
        if (token.Length == 0) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        var userId = await authenticationState.GetSessionUserIdAsync(token);
        if (userId is null) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        var user = await authenticationRepository.FindUserByIdAsync(userId, cancellationToken);
        if (user is null || !user.Active || user.ArchivedAt is not null) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        if (user.Role != "admin") return ResolvedAdmin.Failed(Error(403, "当前账号无权执行此操作"));
        return (user.AdminLevel ?? "super") == "super"
            ? new ResolvedAdmin(user, null)
            : ResolvedAdmin.Failed(Error(403, "当前管理员层级无权执行此操作"));
    }

    /// <summary>
    /// Reports whether a value counts as set. Null and false are false, strings are true when
    /// non-empty, numbers are true when non-zero and not NaN, and objects and arrays are always
    /// true.
    /// </summary>
    private static bool JsBoolean(JsonNode? node) => node switch { null => false, JsonValue value when value.TryGetValue(out bool boolean) => boolean, JsonValue value when value.TryGetValue(out string? text) => text.Length > 0, JsonValue value when value.TryGetValue(out double number) => number != 0 && !double.IsNaN(number), _ => true };
    /// <summary>
    /// String values come back unchanged, other nodes give their ToString text (a JSON number gives
    /// its digits), and null gives an empty string.
    /// </summary>
    private static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) ? text : node?.ToString() ?? "";
    private static string? OptionalText(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) ? text : null;
    /// <summary>
    /// Parses with the invariant culture and returns NaN instead of throwing, so bad input reaches
    /// the IsFinite checks in ValidateScoring.
    /// </summary>
    private static double Number(JsonNode? node) => double.TryParse(Text(node), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;
    /// <summary>
    /// The fallback applies only to a missing or null node; a present but unparseable value still
    /// gives NaN.
    /// </summary>
    private static double NumberOr(JsonNode? node, double fallback) => node is null ? fallback : Number(node);
    private static double? OptionalNumber(JsonNode? node) => node is null ? null : Number(node);
    /// <summary>
    /// Trims first, then truncates; for example, "  abcd " with a maximum of 2 gives "ab".
    /// </summary>
    private static string Clean(string value, int maximum) { var text = value.Trim(); return text[..Math.Min(text.Length, maximum)]; }
    /// <summary>
    /// Drops trailing zeros, so 250 prints as "250" and 12.5 as "12.5".
    /// </summary>
    private static string Format(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    private static string NowIso() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    /// <summary>
    /// Ids join the prefix, the current Unix milliseconds in base 36, and 8 hex characters from 4
    /// random bytes.
    /// </summary>
    private static string Uid(string prefix) => $"{prefix}_{ToBase36(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())}_{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4))}";
    private static string ToBase36(long value)
    {
        const string alphabet = "0123456789abcdefghijklmnopqrstuvwxyz";
        Span<char> chars = stackalloc char[16];
        var position = chars.Length;
        // The do-while makes 0 produce "0". Digits are filled from the end, so 71 gives 'z' (71 %
        // 36 = 35) and then '1', which reads as "1z".
        do { chars[--position] = alphabet[(int)(value % 36)]; value /= 36; } while (value > 0);
        return new(chars[position..]);
    }
    private static AdminAuditEntry Audit(AuthenticationUser user, string action, string detail) => new(Uid("log"), user.Id, action, detail, NowIso());
    private static AdminEndpointResult Success(JsonObject body) => Result(200, body);
    private static AdminEndpointResult Result(int status, JsonObject body) => new(status, body);
    /// <summary>
    /// Every failure response has the same shape: ok false plus a message.
    /// </summary>
    private static AdminEndpointResult Error(int status, string message) => Result(status, new JsonObject { ["ok"] = false, ["message"] = message });
    /// <summary>
    /// In every construction shown here, exactly one of User or Error is set: success passes the
    /// user with a null error, and Failed passes the error with a null user.
    /// </summary>
    private sealed record ResolvedAdmin(AuthenticationUser? User, AdminEndpointResult? Error)
    {
        public static ResolvedAdmin Failed(AdminEndpointResult error) => new(null, error);
    }
}
