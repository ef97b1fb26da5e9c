/*
 * Serves super-admin endpoints that read and save candidate-number rules and approval workflows,
 * and answers each call with a status code plus a JSON body carrying an "ok" flag. Every public
 * method first calls ResolveSuperAsync. If that fails, its error is returned as is and no snapshot
 * is loaded. Reads come from a snapshot supplied by the batch snapshot loader. Saves check the
 * request body, build a new record with fresh ids and a UTC timestamp, and pass it with an audit
 * entry to the repository in a single call. The number-rule read also renders a preview number
 * from the active rule.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;

namespace Brilelin.Infrastructure.Administration;

internal sealed class AdminConfigurationService(
    IAuthenticationStateStore authenticationState,
    AuthenticationRepository authenticationRepository,
    AdminAccountBatchSnapshotLoader snapshotLoader,
    AdminConfigurationRepository repository) : IAdminConfigurationService
{
    /// <summary>
    /// Allowed segment types, compared with the default ordinal, case-sensitive string comparer;
    /// one unknown type rejects the whole rule.
    /// </summary>
    private static readonly HashSet<string> SegmentTypes =
        ["year", "school_code", "gender", "sequence", "literal"];
    /// <summary>
    /// Levels a workflow step may name; any other value rejects every step in the request.
    /// </summary>
    private static readonly HashSet<string> AdminLevels =
        ["class", "school", "super"];
    /// <summary>
    /// Business types that have editable workflows; any other type gets a 404 before the snapshot
    /// is loaded.
    /// </summary>
    private static readonly HashSet<string> WorkflowTypes =
        ["profile_change", "registration_review", "center_change", "candidate_account_batch", "score_appeal"];

    public async Task<AdminEndpointResult> GetNumberRulesAsync(
        string? sessionToken,
        CancellationToken cancellationToken)
    {
        var admin = await ResolveSuperAsync(sessionToken, cancellationToken);
        if (admin.Error is not null) return admin.Error;

        var snapshot = await snapshotLoader.LoadAsync(cancellationToken);
        // Only the first active rule in snapshot order is used. With no active rule, activeRule is
        // null and the preview is an empty string.
        var active = snapshot.NumberRules.FirstOrDefault(item => item.Active);
        var candidateNumber = active is null ? "" : GenerateCandidateNumber(snapshot, active);
        return Success(new JsonObject(new Dictionary<string, JsonNode?>
        {
            ["ok"] = true,
            ["rules"] = new JsonArray(snapshot.NumberRules.Select(RuleJson).ToArray()),
            ["activeRule"] = active is null ? null : RuleJson(active),
            ["preview"] = candidateNumber
        }));
    }

    public async Task<AdminEndpointResult> SaveNumberRuleAsync(
        string? sessionToken,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var admin = await ResolveSuperAsync(sessionToken, cancellationToken);
        if (admin.Error is not null) return admin.Error;
        var user = admin.User!;
        // A missing or non-array "segments" gives an empty array. A non-object item becomes null.
        // Both cases then fail the check below.
        var requested = (body["segments"] as JsonArray)?
            .Select(item => item as JsonObject)
            .ToArray() ?? [];
        // Three failures share one message: no segments, any unknown type, or no sequence segment
        // at all.
        if (requested.Length == 0
            || requested.Any(item => item is null || !SegmentTypes.Contains(Text(item["type"])))
            || !requested.Any(item => item is not null && Text(item["type"]) == "sequence"))
            return Error(400, "报名号规则至少包含一个流水号段");

        var snapshot = await snapshotLoader.LoadAsync(cancellationToken);
        // An id that matches a stored rule keeps that id and makes the save an update. Any other
        // or missing id creates a rule with a fresh id.
        var existing = snapshot.NumberRules.FirstOrDefault(item => item.Id == Text(body["id"]));
        var name = Clean(Text(body["name"]), 80);
        // The saved rule is always active and records the saving admin. Widths are clamped to
        // 0..12, so "20" becomes 12 and "abc" or "-3" become 0. Values are trimmed and cut to 20
        // characters, and positions follow request order starting at 1.
        var rule = new AccountNumberRule(
            existing?.Id ?? Uid("rule"),
            name.Length == 0 ? "自定义报名号规则" : name,
            Clean(Text(body["separator"]), 3),
            true,
            user.Id,
            NowIso(),
            requested.Select((item, index) => new AccountNumberSegment(
                Uid("segment"),
                Text(item!["type"]),
                Clean(Text(item["value"]), 20),
                Math.Clamp((int)NumberOrZero(item["width"]), 0, 12),
                index + 1)).ToArray());
        // The detail lists the segment types in order, for example "Name · year + school_code +
        // sequence".
        var audit = Audit(user, "更新报名号规则", rule.Name + " · " + string.Join(" + ", rule.Segments.Select(item => item.Type)));
        await repository.SaveNumberRuleAsync(rule, existing is null, audit, cancellationToken);
        return Success(new JsonObject(new Dictionary<string, JsonNode?>
        {
            ["ok"] = true,
            ["rule"] = RuleJson(rule)
        }));
    }

    /// <summary>
    /// The year comes from the local clock. Width 0 means 4, widths below 2 are raised to 2, and
    /// the last that many digits are kept, so width 2 on 2025 gives "25".
    /// </summary>
    private static string GenerateCandidateNumber(AdminAccountBatchSnapshot snapshot, AccountNumberRule rule)
    {
        var year = DateTime.Now.Year.ToString(CultureInfo.InvariantCulture);
        // A missing preview school gives an empty part in the prefix but "NOSCHOOL" in the number
        // itself.
        var school = snapshot.Schools.FirstOrDefault(item => item.Id == snapshot.PreviewSchoolId);
        // Only year and school_code segments add text here. Other non-sequence types yield empty
        // strings that the final Where drops, so separators appear only between non-empty parts.
        var prefix = string.Join(rule.Separator, rule.Segments
            .Where(item => item.Type != "sequence")
            .Select(item => item.Type switch
            {
                "year" => year[^Math.Min(year.Length, Math.Max(2, item.Width == 0 ? 4 : item.Width))..],
                "school_code" => school?.Code ?? "",
                _ => ""
            })
            .Where(item => item.Length > 0));
        // Counts existing candidate numbers that start with the joined year and school-code
        // prefix, so the preview's sequence is one past them. Example: prefix "2025-S01" with 41
        // matches gives 42. When the prefix is empty, every numbered candidate counts. The prefix
        // writes the year as the year segment below does.
        var sequence = snapshot.Users.Count(item => item.Role == "candidate" && item.CandidateNumber is not null
                                                    && (prefix.Length == 0 || item.CandidateNumber.StartsWith(prefix, StringComparison.Ordinal)))
                       + 1;
        // Example: separator "-", segments year(width 2), school_code "S01", sequence(width 0),
        // and 41 prefix matches give "25-S01-0042". Gender maps to M, F or X. Literal and any
        // other types use the trimmed value in upper case. The sequence is padded but never cut.
        return string.Join(rule.Separator, rule.Segments.Select(segment => segment.Type switch
        {
            "year" => year[^Math.Min(year.Length, Math.Max(2, segment.Width == 0 ? 4 : segment.Width))..],
            "school_code" => school?.Code ?? "NOSCHOOL",
            "gender" => snapshot.PreviewGender == "男" ? "M" : snapshot.PreviewGender == "女" ? "F" : "X",
            "sequence" => sequence.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, segment.Width == 0 ? 4 : segment.Width), '0'),
            _ => Clean(segment.Value, 20).ToUpperInvariant()
        }));
    }

    public async Task<AdminEndpointResult> GetWorkflowsAsync(
        string? sessionToken,
        CancellationToken cancellationToken)
    {
        var admin = await ResolveSuperAsync(sessionToken, cancellationToken);
        if (admin.Error is not null) return admin.Error;
        var snapshot = await snapshotLoader.LoadAsync(cancellationToken);
        return Success(new JsonObject(new Dictionary<string, JsonNode?>
        {
            ["ok"] = true,
            ["workflows"] = new JsonArray(snapshot.Workflows.Select(WorkflowJson).ToArray())
        }));
    }

    public async Task<AdminEndpointResult> SaveWorkflowAsync(
        string? sessionToken,
        string businessType,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var admin = await ResolveSuperAsync(sessionToken, cancellationToken);
        if (admin.Error is not null) return admin.Error;
        var user = admin.User!;
        if (!WorkflowTypes.Contains(businessType)) return Error(404, "审批流程不存在");
        var snapshot = await snapshotLoader.LoadAsync(cancellationToken);
        // Only the active workflow for the type can be edited; a type with no active workflow also
        // gets a 404.
        if (snapshot.Workflows.FirstOrDefault(item => item.BusinessType == businessType && item.Active) is not { } existing)
            return Error(404, "审批流程不存在");
        var steps = (body["steps"] as JsonArray)?
            .Select(item => item as JsonObject)
            .ToArray() ?? [];
        // Every step must be an object whose adminLevel is class, school or super.
        if (steps.Length == 0 || steps.Any(item => item is null || !AdminLevels.Contains(Text(item["adminLevel"]))))
            return Error(400, "流程至少需要一个班级、校级或超级管理员审批步骤");
        // These two business types are not tied to one class, so any class-level step is rejected.
        if (businessType is "center_change" or "candidate_account_batch"
            && steps.Any(item => Text(item!["adminLevel"]) == "class"))
            return Error(400, "该业务不对应单一班级，不能配置班级管理员审批步骤");
        // steps[^1] is safe here because the length check above ensures at least one step.
        if (businessType == "candidate_account_batch" && Text(steps[^1]!["adminLevel"]) != "super")
            return Error(400, "批量报名号申领的最终步骤必须由超级管理员审批");
        var name = Clean(Text(body["name"]), 80);
        // The with-expression keeps the existing Id, BusinessType and Active. The steps are
        // replaced wholesale with fresh ids, and a blank step name becomes "第 n 步" by its 1-based
        // position.
        var workflow = existing with
        {
            Name = name.Length == 0 ? existing.Name : name,
            UpdatedBy = user.Id,
            UpdatedAt = NowIso(),
            Steps = steps.Select((item, index) =>
            {
                var stepName = Clean(Text(item!["name"]), 80);
                return new AccountWorkflowStep(
                    Uid("workflow_step"),
                    stepName.Length == 0 ? $"第 {index + 1} 步" : stepName,
                    Text(item["adminLevel"]),
                    index + 1);
            }).ToArray()
        };
        var audit = Audit(user, "修改审批流程", $"{workflow.Name} · {workflow.Steps.Count} 个步骤");
        await repository.SaveWorkflowAsync(workflow, audit, cancellationToken);
        return Success(new JsonObject(new Dictionary<string, JsonNode?>
        {
            ["ok"] = true,
            ["workflow"] = WorkflowJson(workflow)
        }));
    }

    /// <summary>
    /// Checks run in order. An empty token, an unknown session, or a missing, inactive or archived
    /// user each give the same 401. A non-admin gets 403. An admin with no level counts as super,
    /// and any other level gets 403.
    /// </summary>
    private async Task<ResolvedAdmin> ResolveSuperAsync(string? token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(token)) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        var userId = await authenticationState.GetSessionUserIdAsync(token);
        if (userId is null) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        var user = await authenticationRepository.FindUserByIdAsync(userId, cancellationToken);
        if (user is null || !user.Active || user.ArchivedAt is not null)
            return ResolvedAdmin.Failed(Error(401, "请先登录"));
        if (user.Role != "admin") return ResolvedAdmin.Failed(Error(403, "当前账号无权执行此操作"));
        return (user.AdminLevel ?? "super") == "super"
            ? new ResolvedAdmin(user, null)
            : ResolvedAdmin.Failed(Error(403, "当前管理员层级无权执行此操作"));
    }

    /// <summary>
    /// Exactly one of User or Error is set, so callers test Error and then use User!.
    /// </summary>
    private sealed record ResolvedAdmin(AuthenticationUser? User, AdminEndpointResult? Error)
    {
        public static ResolvedAdmin Failed(AdminEndpointResult error) => new(null, error);
    }

    private static JsonObject RuleJson(AccountNumberRule item) => new(new Dictionary<string, JsonNode?>
    {
        ["id"] = item.Id,
        ["name"] = item.Name,
        ["separator"] = item.Separator,
        ["active"] = item.Active,
        ["createdBy"] = item.CreatedBy,
        ["updatedAt"] = item.UpdatedAt,
        ["segments"] = new JsonArray(item.Segments.Select(SegmentJson).ToArray())
    });

    private static JsonObject SegmentJson(AccountNumberSegment item) => new(new Dictionary<string, JsonNode?>
    {
        ["id"] = item.Id,
        ["type"] = item.Type,
        ["value"] = item.Value,
        ["width"] = item.Width,
        ["position"] = item.Position
    });

    private static JsonObject WorkflowJson(AccountWorkflow item) => new(new Dictionary<string, JsonNode?>
    {
        ["id"] = item.Id,
        ["businessType"] = item.BusinessType,
        ["name"] = item.Name,
        ["active"] = item.Active,
        ["updatedBy"] = item.UpdatedBy,
        ["updatedAt"] = item.UpdatedAt,
        ["steps"] = new JsonArray(item.Steps.Select(step => new JsonObject(new Dictionary<string, JsonNode?>
        {
            ["id"] = step.Id,
            ["name"] = step.Name,
            ["adminLevel"] = step.AdminLevel,
            ["position"] = step.Position
        })).ToArray())
    });

    /// <summary>
    /// Parses the node's text with the invariant culture, so "1e1" gives 10. The caller's int cast
    /// then drops fractions, turning 3.9 into 3.
    /// </summary>
    private static double NumberOrZero(JsonNode? node)
        => double.TryParse(Text(node), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;

    /// <summary>
    /// A string JSON value is returned raw. Numbers, booleans and objects go through ToString, so 6
    /// gives "6", and a null node gives "".
    /// </summary>
    private static string Text(JsonNode? node) => (node as JsonValue)?.TryGetValue(out string? value) == true
        ? value!
        : node?.ToString() ?? "";

    /// <summary>
    /// Trims first and then truncates, so "  abc  " with maximum 2 gives "ab".
    /// </summary>
    private static string Clean(string value, int maximum)
    {
        var text = value.Trim();
        return text[..Math.Min(text.Length, maximum)];
    }

    /// <summary>
    /// UTC time to the millisecond with a literal Z suffix.
    /// </summary>
    private static string NowIso() =>
        DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the prefix, the Unix milliseconds in base 36, and 8 lowercase hex characters from 4
    /// random bytes. Ids made in the same millisecond differ only in the random part.
    /// </summary>
    private static string Uid(string prefix) =>
        $"{prefix}_{ToBase36(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())}_{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4))}";

    /// <summary>
    /// Fills a 16-character buffer from the end. The do-while ensures 0 yields "0", and 36 yields
    /// "10".
    /// </summary>
    private static string ToBase36(long value)
    {
        const string digits = "0123456789abcdefghijklmnopqrstuvwxyz";
        Span<char> buffer = stackalloc char[16];
        var index = buffer.Length;
        do
        {
            buffer[--index] = digits[(int)(value % 36)];
            value /= 36;
        } while (value > 0);
        return new string(buffer[index..]);
    }

    private static AdminAuditEntry Audit(AuthenticationUser user, string action, string detail) => new(
        Uid("log"),
        user.Id,
        action,
        detail,
        NowIso());

    private static AdminEndpointResult Success(JsonObject body) => new(200, body);

    /// <summary>
    /// Every error body has "ok" set to false and carries the message under "message".
    /// </summary>
    private static AdminEndpointResult Error(int status, string message) => new(
        status,
        new JsonObject(new Dictionary<string, JsonNode?> { ["ok"] = false, ["message"] = message }));
}
