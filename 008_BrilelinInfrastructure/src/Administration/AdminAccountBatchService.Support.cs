/*
 * Shared helpers for the batch service: resolving the caller's session to an active admin, lenient
 * parsing of JSON input, id and timestamp generation, and the JSON shapes and result envelopes
 * that the read, submit and review paths return.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminAccountBatchService
{
    /// <summary>
    /// Display names for admin levels, used only in the message when no assignee can be found.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LevelNames = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["super"] = "超级管理员",
        ["school"] = "校级管理员",
        ["class"] = "班级管理员"
    };

    /// <summary>
    /// Count is a double so fractional, zero and unparsable values survive parsing and can be
    /// rejected by the submit checks.
    /// </summary>
    private sealed record Quota(string ClassId, double Count);

    /// <summary>
    /// Exactly one of User or Error is set; callers check Error first.
    /// </summary>
    private sealed record ResolvedAdmin(AuthenticationUser? User, AdminEndpointResult? Error)
    {
        public static ResolvedAdmin Failed(AdminEndpointResult error) => new(null, error);
    }

    /// <summary>
    /// A missing token, an unknown session, an inactive or archived user all give the same 401;
    /// only an authenticated non-admin gets 403.
    /// </summary>
    private async Task<ResolvedAdmin> ResolveAsync(string? token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(token))
        {
            return ResolvedAdmin.Failed(Error(401, "请先登录"));
        }
        var userId = await _authenticationState.GetSessionUserIdAsync(token);
        if (userId is null)
        {
            return ResolvedAdmin.Failed(Error(401, "请先登录"));
        }
        var user = await _authenticationRepository.FindUserByIdAsync(userId, cancellationToken);
        if (user is null || !user.Active || user.ArchivedAt is not null)
        {
            return ResolvedAdmin.Failed(Error(401, "请先登录"));
        }
        return user.Role == "admin" ? new ResolvedAdmin(user, null) : ResolvedAdmin.Failed(Error(403, "当前账号无权执行此操作"));
    }

    /// <summary>
    /// A null array yields no quotas, and entries that are not objects are skipped silently; class
    /// ids are trimmed and cut to 64 characters.
    /// </summary>
    private static IEnumerable<Quota> ParseQuotas(JsonArray? array) =>
        array?.OfType<JsonObject>().Select(item => new Quota(Clean(Text(item["classId"]), 64), Number(item["count"]))) ?? [];
    /// <summary>
    /// Anything that does not parse, such as "abc" or a missing value, becomes NaN, which then
    /// fails the Count &gt; 0 filter in SubmitAsync.
    /// </summary>
    private static double Number(JsonNode? node) => double.TryParse(Text(node), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : double.NaN;
    /// <summary>
    /// String values are returned as-is, other nodes by their JSON text (the number 3 gives "3"),
    /// and null gives "".
    /// </summary>
    private static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var result) ? result : node?.ToString() ?? "";
    /// <summary>
    /// Trims first, then truncates, e.g. Clean("  abcd ", 2) gives "ab".
    /// </summary>
    private static string Clean(string value, int maximum)
    {
        var trimmed = value.Trim();
        return trimmed[..Math.Min(trimmed.Length, maximum)];
    }
    private static bool CanWriteCandidates(AuthenticationUser user) => Level(user) is "super" or "school";
    /// <summary>
    /// An admin with no level recorded is treated as super.
    /// </summary>
    private static string Level(AuthenticationUser user) => user.AdminLevel ?? "super";
    /// <summary>
    /// A fixed-width UTC format with milliseconds, so ordinal string comparison, as in
    /// SelectAssignee, orders these timestamps in time order.
    /// </summary>
    private static string NowIso() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// The form is prefix_&lt;millisecond time in base 36&gt;_&lt;8 hex digits from 4 random
    /// bytes&gt;.
    /// </summary>
    private static string Uid(string prefix) => prefix + "_" + ToBase36(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) + "_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));
    private static string ToBase36(long value)
    {
        const string chars = "0123456789abcdefghijklmnopqrstuvwxyz";
        Span<char> buffer = stackalloc char[16];
        var index = buffer.Length;
        // The do-while writes digits right to left and still emits "0" for zero; for example 71
        // gives "1z".
        do { buffer[--index] = chars[(int)(value % 36)]; value /= 36; } while (value > 0);
        return new string(buffer[index..]);
    }
    /// <summary>
    /// Standard Base64 with padding removed and '+' and '/' replaced by '-' and '_'.
    /// </summary>
    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static AdminAuditEntry Audit(AuthenticationUser user, string action, string detail) => new(Uid("log"), user.Id, action, detail, NowIso());
    private static JsonObject SchoolJson(AdminSchool item) => new()
    {
        ["id"] = item.Id, ["name"] = item.Name, ["code"] = item.Code, ["address"] = item.Address,
        ["isSourceSchool"] = item.IsSourceSchool, ["isAdmissionSchool"] = item.IsAdmissionSchool, ["active"] = item.Active
    };
    private static JsonObject ClassJson(AdminClass item) => new() { ["id"] = item.Id, ["schoolId"] = item.SchoolId, ["name"] = item.Name, ["grade"] = item.Grade, ["active"] = item.Active };
    private static JsonObject ItemJson(AdminAccountBatchSnapshot snapshot, AccountBatchItem item) => new()
    {
        ["id"] = item.Id, ["batchId"] = item.BatchId, ["classId"] = item.ClassId, ["position"] = item.Position,
        ["candidateNumber"] = item.CandidateNumber, ["initialPassword"] = item.InitialPassword, ["userId"] = item.UserId,
        ["createdAt"] = item.CreatedAt, ["className"] = snapshot.Classes.FirstOrDefault(entry => entry.Id == item.ClassId)?.Name ?? "未知班级",
        ["grade"] = snapshot.Classes.FirstOrDefault(entry => entry.Id == item.ClassId)?.Grade ?? ""
    };
    private static JsonObject StepJson(AccountWorkflowStep item) => new() { ["id"] = item.Id, ["name"] = item.Name, ["adminLevel"] = item.AdminLevel, ["position"] = item.Position };
    private static JsonObject ActionJson(AdminAccountBatchSnapshot snapshot, AccountWorkflowAction item) => new()
    {
        ["id"] = item.Id, ["instanceId"] = item.InstanceId, ["actorId"] = item.ActorId, ["action"] = item.Action, ["note"] = item.Note,
        ["fromAssigneeId"] = item.FromAssigneeId, ["toAssigneeId"] = item.ToAssigneeId, ["createdAt"] = item.CreatedAt,
        ["actorName"] = snapshot.Users.FirstOrDefault(user => user.Id == item.ActorId)?.DisplayName ?? "系统",
        ["fromAssigneeName"] = snapshot.Users.FirstOrDefault(user => user.Id == item.FromAssigneeId)?.DisplayName ?? "",
        ["toAssigneeName"] = snapshot.Users.FirstOrDefault(user => user.Id == item.ToAssigneeId)?.DisplayName ?? ""
    };
    /// <summary>
    /// Exposes only the listed fields. adminLevel is null for non-admins and "super" for admins
    /// with no level, and archived becomes a boolean.
    /// </summary>
    private static JsonObject SafeUser(AdminUser item) => new()
    {
        ["id"] = item.Id, ["username"] = item.Username, ["role"] = item.Role, ["adminLevel"] = item.Role == "admin" ? item.AdminLevel ?? "super" : null,
        ["schoolId"] = item.SchoolId, ["classId"] = item.ClassId, ["displayName"] = item.DisplayName, ["candidateNumber"] = item.CandidateNumber,
        ["mustChangePassword"] = item.MustChangePassword, ["totpEnabled"] = item.TotpEnabled, ["archived"] = item.ArchivedAt is not null
    };
    private static AdminEndpointResult Success(JsonObject body) => Result(200, body);
    private static AdminEndpointResult Result(int status, JsonObject body) => new(status, body);
    /// <summary>
    /// Every failure body has ok false and a message; success bodies carry ok true set by the
    /// callers.
    /// </summary>
    private static AdminEndpointResult Error(int status, string message) => Result(status, new JsonObject { ["ok"] = false, ["message"] = message });
}
