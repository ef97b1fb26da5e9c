namespace Brilelin.Infrastructure.Authentication;

/// <summary>
/// 原生登录配置：会话存储（内存或 Redis）与各类有效期，以及 TOTP 加密材料。
/// </summary>
public sealed class AuthenticationOptions
{
    private AuthenticationOptions(
        bool nativeEnabled,
        bool production,
        string? sessionRedisUrl,
        int sessionRedisDatabase,
        int redisConnectTimeoutMilliseconds,
        string redisPrefix,
        int sessionTtlSeconds,
        int loginChallengeTtlSeconds,
        int totpSetupTtlSeconds,
        string totpEncryptionMaterial)
    {
        NativeEnabled = nativeEnabled;
        Production = production;
        SessionRedisUrl = sessionRedisUrl;
        SessionRedisDatabase = sessionRedisDatabase;
        RedisConnectTimeoutMilliseconds = redisConnectTimeoutMilliseconds;
        RedisPrefix = redisPrefix;
        SessionTtlSeconds = sessionTtlSeconds;
        LoginChallengeTtlSeconds = loginChallengeTtlSeconds;
        TotpSetupTtlSeconds = totpSetupTtlSeconds;
        TotpEncryptionMaterial = totpEncryptionMaterial;
    }

    public bool NativeEnabled { get; }
    public bool Production { get; }
    public string? SessionRedisUrl { get; }
    public bool UsesRedis => !string.IsNullOrWhiteSpace(SessionRedisUrl);
    public int SessionRedisDatabase { get; }
    public int RedisConnectTimeoutMilliseconds { get; }
    public string RedisPrefix { get; }
    public int SessionTtlSeconds { get; }
    public int LoginChallengeTtlSeconds { get; }
    public int TotpSetupTtlSeconds { get; }
    public string TotpEncryptionMaterial { get; }

    /// <summary>
    /// REDIS_SESSION_URL (else REDIS_URL) selects the Redis session store; without either the
    /// sessions live in memory. Production requires a TOTP_ENCRYPTION_KEY of 32 characters or more;
    /// elsewhere an empty value falls back to SESSION_SECRET and then to a fixed development string.
    /// </summary>
    public static AuthenticationOptions FromEnvironment(bool production)
    {
        // The length check runs on TOTP_ENCRYPTION_KEY alone, before any fallback, so
        // SESSION_SECRET never satisfies it in production.
        var material = Environment.GetEnvironmentVariable("TOTP_ENCRYPTION_KEY") ?? string.Empty;
        if (production && material.Length < 32)
            throw new InvalidOperationException("生产环境必须设置至少 32 个字符的 TOTP_ENCRYPTION_KEY");
        // Outside production a short key is kept as given; only an unset or empty one falls back.
        if (material.Length == 0)
            material = Environment.GetEnvironmentVariable("SESSION_SECRET") ?? string.Empty;
        var redisUrl = Environment.GetEnvironmentVariable("REDIS_SESSION_URL");
        // A blank REDIS_SESSION_URL counts as unset, so REDIS_URL is tried next.
        if (string.IsNullOrWhiteSpace(redisUrl))
            redisUrl = Environment.GetEnvironmentVariable("REDIS_URL");
        var prefix = Environment.GetEnvironmentVariable("REDIS_SESSION_PREFIX");
        // Native login is on only when AUTH_NATIVE_ENABLED trims to "true" in any letter case; a
        // missing or other value turns it off.
        return new AuthenticationOptions(
            string.Equals(Environment.GetEnvironmentVariable("AUTH_NATIVE_ENABLED")?.Trim(), "true", StringComparison.OrdinalIgnoreCase),
            production,
            string.IsNullOrWhiteSpace(redisUrl) ? null : redisUrl.Trim(),
            Integer("REDIS_SESSION_DB", 0, 0, 15),
            Integer("REDIS_CONNECT_TIMEOUT_MS", 1500, 100, 30000),
            string.IsNullOrWhiteSpace(prefix) ? "exam-auth" : prefix.Trim(),
            Integer("SESSION_TTL_SECONDS", 8 * 3600, 60, 30 * 86400),
            Integer("LOGIN_CHALLENGE_TTL_SECONDS", 300, 30, 3600),
            Integer("TOTP_SETUP_TTL_SECONDS", 600, 60, 3600),
            material.Length > 0 ? material : "development-totp-encryption-material");
    }

    /// <summary>
    /// A missing or non-integer value gives the fallback unclamped; a parsed one is forced into
    /// range, so SESSION_TTL_SECONDS=10 becomes 60 and 99999999 becomes 2592000.
    /// </summary>
    private static int Integer(string name, int fallback, int minimum, int maximum)
        => int.TryParse(Environment.GetEnvironmentVariable(name), out var value) ? Math.Clamp(value, minimum, maximum) : fallback;
}
