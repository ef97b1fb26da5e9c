/*
 * Shared helpers for the admin result service: pulling text out of JSON, UTC timestamps, prefixed
 * unique ids, audit entries and uniform success or error results. The private records carry
 * prepared result and import data and paging output. They also hold a set of lookup dictionaries
 * built from an operational snapshot and an account directory, so registrations, profiles,
 * accounts and classes can be resolved by id.
 */
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminResultService : IAdminResultService
{
    /// <summary>
    /// A JSON string value gives its raw text, any other node gives its JSON text, and null gives
    /// an empty string.
    /// </summary>
    private static string Text(JsonNode node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node?.ToString() ?? "";
    /// <summary>
    /// Trims first, then cuts to at most maximum characters; for example, "  abcdef " with maximum
    /// 3 gives "abc".
    /// </summary>
    private static string Clean(string value, int maximum) { var clean = value.Trim(); return clean[..Math.Min(clean.Length, maximum)]; }
    /// <summary>
    /// Uses the invariant culture and millisecond precision; the literal Z is correct because the
    /// time is UTC.
    /// </summary>
    private static string NowIso() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// The id is the prefix, then the base-36 millisecond timestamp, then eight lowercase hex
    /// characters from four random bytes, which add randomness beyond the timestamp.
    /// </summary>
    private static string Uid(string prefix) => $"{prefix}_{ToBase36(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())}_{Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4))}";
    private static string ToBase36(long value)
    {
        Span<char> chars = stackalloc char[16]; var index = chars.Length;
        // Digits are written from the right end, and do-while makes zero give "0"; for example, 71
        // gives 'z' (71 % 36 = 35), then '1', so "1z".
        do { chars[--index] = "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(value % 36)]; value /= 36; } while (value > 0);
        return new string(chars[index..]);
    }
    private static AdminAuditEntry Audit(AuthenticationUser user, string action, string detail) => new(Uid("log"), user.Id, action, detail, NowIso());
    private static AdminEndpointResult Success(JsonObject body) => new(200, body);
    private static AdminEndpointResult Error(int status, string message) => new(status, new JsonObject { ["ok"] = false, ["message"] = message });
    /// <summary>
    /// Keeps the error's status and body and leaves the document fields null.
    /// </summary>
    private static AdminDocumentResult DocumentError(AdminEndpointResult error) => new(error.StatusCode, null, null, null, error.Body);

    private sealed record PreparedResult(OperationalRegistration Registration, AdminWorkflowResult? Existing, AdminWorkflowResult Result);
    private sealed record PreparedImport(OperationalRegistration Registration, OperationalExam Exam, JsonObject Subject, AdminWorkflowResult? Existing, AdminWorkflowResult Result, string CandidateNumber);
    private sealed record PageResult(int Page, int PageSize, int Total, int TotalPages, int Offset, JsonObject Json);
    private sealed record ResultLookups(
        AdminOperationalSnapshot Operational,
        AdminAccountBatchSnapshot Directory,
        IReadOnlyDictionary<string, OperationalRegistration> RegistrationById,
        IReadOnlyDictionary<string, OperationalProfile> ProfileByUserId,
        IReadOnlyDictionary<string, OperationalUser> AccountByUserId,
        IReadOnlyDictionary<string, OperationalUser> AccountByRegistrationId,
        IReadOnlyDictionary<string, AdminClass> ClassById)
    {
        public static ResultLookups Create(AdminOperationalSnapshot operational, AdminAccountBatchSnapshot directory)
        {
            // ToDictionary throws on a duplicate id.
            var registrations = operational.Registrations.ToDictionary(item => item.Id, StringComparer.Ordinal);
            var accounts = operational.Users.ToDictionary(item => item.Id, StringComparer.Ordinal);
            return new ResultLookups(
                operational,
                directory,
                registrations,
                operational.Profiles.ToDictionary(item => item.UserId, StringComparer.Ordinal),
                accounts,
                registrations.Values.Where(item => accounts.ContainsKey(item.UserId)).ToDictionary(item => item.Id, item => accounts[item.UserId], StringComparer.Ordinal),
                directory.Classes.ToDictionary(item => item.Id, StringComparer.Ordinal));
        }
    }
}
