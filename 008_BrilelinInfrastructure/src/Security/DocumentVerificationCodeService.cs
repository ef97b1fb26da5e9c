/*
 * Produces verification codes for score reports and admission notices by signing their identifying
 * fields with HMAC-SHA256, using the secret from DocumentVerificationOptions, and compares
 * submitted codes in fixed time. Each code is a type prefix plus the first 24 uppercase hex
 * characters of the MAC, so changing any signed field changes the code.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Brilelin.Infrastructure.Security;

public sealed class DocumentVerificationOptions
{
    private DocumentVerificationOptions(string secret) => Secret = secret;
    internal static DocumentVerificationOptions FromSecret(string secret) => new(secret);

    public string Secret { get; }

    public static DocumentVerificationOptions FromEnvironment(bool production)
    {
        var secret = Environment.GetEnvironmentVariable("DOCUMENT_VERIFICATION_SECRET") ?? string.Empty;
        // Production requires its own secret of at least 32 characters; elsewhere an empty value
        // falls back to SESSION_SECRET, then to a built-in development string.
        if (production && secret.Length < 32)
            throw new InvalidOperationException("生产环境必须设置至少 32 个字符的 DOCUMENT_VERIFICATION_SECRET");
        if (secret.Length == 0)
            secret = Environment.GetEnvironmentVariable("SESSION_SECRET") ?? string.Empty;
        return new(secret.Length > 0 ? secret : "development-document-verification-secret");
    }
}

public sealed class DocumentVerificationCodeService
{
    private DocumentVerificationOptions options;
    public DocumentVerificationCodeService(DocumentVerificationOptions options) => this.options = options;

    public string ScoreReportCode(
        string registrationId,
        string userId,
        string examId,
        IEnumerable<ScoreSignatureItem> results)
    {
        // Results are ordered by SubjectId, so input order does not change the code; each entry
        // uses PublishedAt, else UpdatedAt, else an empty string.
        var stableResults = results
            .OrderBy(item => item.SubjectId, StringComparer.Ordinal)
            .Select(item => $"{item.SubjectId}:{FormatNumber(item.Score)}:{item.PublishedAt ?? item.UpdatedAt ?? string.Empty}");
        return "SR-" + Signature("score-report", [registrationId, userId, examId, .. stableResults]);
    }

    public string AdmissionNoticeCode(
        string placementId,
        string userId,
        string schoolId,
        string examId,
        string categoryCode,
        string noticeNumber,
        string updatedAt)
    {
        return "AN-" + Signature(
            "admission-notice",
            [placementId, userId, schoolId, examId, categoryCode, noticeNumber, updatedAt]);
    }

    public static bool SafeEquals(string? left, string? right)
    {
        // Case is ignored, so lowercase hex matches, and null counts as empty; unequal lengths
        // return false before the fixed-time comparison.
        var leftBytes = Encoding.UTF8.GetBytes((left ?? string.Empty).ToUpperInvariant());
        var rightBytes = Encoding.UTF8.GetBytes((right ?? string.Empty).ToUpperInvariant());
        return leftBytes.Length == rightBytes.Length
            && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    private string Signature(string type, IEnumerable<string> parts)
    {
        // The type leads the payload and fields are joined by U+001F, which keeps the two code
        // kinds apart and stops field boundaries from shifting.
        var payload = string.Join('\u001f', new[] { type }.Concat(parts));
        var key = Encoding.UTF8.GetBytes(options.Secret);
        using var hmac = new HMACSHA256(key);
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)))[..24];
    }

    /// <summary>
    /// Uses invariant culture and drops trailing zeros: 85.0 signs as '85' and 85.5 as '85.5'.
    /// </summary>
    private static string FormatNumber(double value) =>
        value.ToString("0.#############################", CultureInfo.InvariantCulture);
}

public sealed record ScoreSignatureItem(
    string SubjectId,
    double Score,
    string? PublishedAt,
    string? UpdatedAt);
