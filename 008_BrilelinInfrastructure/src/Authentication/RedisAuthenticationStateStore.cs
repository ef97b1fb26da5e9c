/*
 * Keeps login sessions, pending login challenges and TOTP enrollment state in Redis under keys
 * built from the configured prefix, each with an expiry taken from the options. Each session is
 * stored twice: as a token key holding the user id, and as a member of a per-user set. That set is
 * what lets every session of a user be revoked at once. Multi-key writes go through Redis
 * transactions, and failed-attempt counting runs as a server-side script so the increment and the
 * deletion at the limit happen together. The connection is opened in the constructor and released
 * by Dispose.
 */
using StackExchange.Redis;

namespace Brilelin.Infrastructure.Authentication;

/// <summary>
/// 在集群及应用轮换之间保存短期会话和
/// 登录挑战事务的 Redis 存储。
/// </summary>
internal sealed class RedisAuthenticationStateStore : IAuthenticationStateStore, IDisposable
{
    /// <summary>
    /// Returns -1 when the challenge key no longer exists. Otherwise it increments attempts and
    /// deletes the hash once the count reaches ARGV[1]. Example: with a limit of 5 and 4 stored
    /// attempts, the count becomes 5, the key is deleted and 5 is returned.
    /// </summary>
    private const string RecordFailureScript = """
        if redis.call('EXISTS', KEYS[1]) == 0 then
          return -1
        end
        local attempts = redis.call('HINCRBY', KEYS[1], 'attempts', 1)
        if attempts >= tonumber(ARGV[1]) then
          redis.call('DEL', KEYS[1])
        end
        return attempts
        """;

    private readonly AuthenticationOptions _options;
    private readonly ConnectionMultiplexer _connection;
    private readonly IDatabase _database;

    public RedisAuthenticationStateStore(AuthenticationOptions options)
    {
        _options = options;
        var configuration = BuildConfiguration(options.SessionRedisUrl);
        configuration.DefaultDatabase = options.SessionRedisDatabase;
        configuration.ConnectTimeout = options.RedisConnectTimeoutMilliseconds;
        // With this flag set, Connect throws when no server is reachable instead of returning a
        // multiplexer that keeps retrying, so construction fails fast.
        configuration.AbortOnConnectFail = true;
        try
        {
            _connection = ConnectionMultiplexer.Connect(configuration);
            _database = _connection.GetDatabase(options.SessionRedisDatabase);
        }
        catch (RedisException ex)
        {
            // Connection failures surface as InvalidOperationException, with the Redis exception
            // kept as the inner exception.
            throw new InvalidOperationException("Redis 认证状态存储连接失败：" + ex.Message, ex);
        }
    }

    public string Backend => "redis";

    public int? Database => _options.SessionRedisDatabase;

    public int SessionTtlSeconds => _options.SessionTtlSeconds;

    public async Task CreateSessionAsync(string token, string userId)
    {
        // Sets the token key and adds the token to the user's set in one transaction. Each new
        // session also resets the set's expiry to the full session TTL, so the set outlives every
        // session it lists.
        var transaction = _database.CreateTransaction();
        _ = transaction.StringSetAsync(
            SessionKey(token),
            userId,
            TimeSpan.FromSeconds(_options.SessionTtlSeconds)
        );
        _ = transaction.SetAddAsync(UserSessionsKey(userId), token);
        _ = transaction.KeyExpireAsync(
            UserSessionsKey(userId),
            TimeSpan.FromSeconds(_options.SessionTtlSeconds)
        );
        // ExecuteAsync returns false when the transaction was not applied; this is raised as an
        // error rather than leaving a half-written session.
        if (!await transaction.ExecuteAsync())
        {
            throw new InvalidOperationException("Redis 会话写入事务未能执行");
        }
    }

    public async Task<string?> GetSessionUserIdAsync(string token)
    {
        // Returns null once the session key has expired or been deleted.
        var value = await _database.StringGetAsync(SessionKey(token));
        return value.HasValue ? value.ToString() : null;
    }

    public async Task DeleteSessionAsync(string token)
    {
        var key = SessionKey(token);
        // The user id is read first because the token alone does not say which per-user set to
        // remove it from. If the session has already expired, only the key delete is queued.
        var userId = await _database.StringGetAsync(key);
        var transaction = _database.CreateTransaction();
        _ = transaction.KeyDeleteAsync(key);
        if (userId.HasValue)
        {
            _ = transaction.SetRemoveAsync(
                UserSessionsKey(userId.ToString()),
                token
            );
        }

        // The transaction's result is not checked here, unlike in the create and bulk-delete
        // methods.
        await transaction.ExecuteAsync();
    }

    public async Task<int> DeleteUserSessionsAsync(string userId)
    {
        var indexKey = UserSessionsKey(userId);
        var tokens = await _database.SetMembersAsync(indexKey);
        // An empty set still gets its index key deleted, and the method reports 0 revoked
        // sessions.
        if (tokens.Length == 0)
        {
            await _database.KeyDeleteAsync(indexKey);
            return 0;
        }

        var transaction = _database.CreateTransaction();
        foreach (var token in tokens)
        {
            _ = transaction.KeyDeleteAsync(SessionKey(token.ToString()));
        }
        _ = transaction.KeyDeleteAsync(indexKey);
        if (!await transaction.ExecuteAsync())
        {
            throw new InvalidOperationException("Redis 用户会话失效事务未能执行");
        }
        // Returns the number of tokens that were listed in the set, which can include sessions
        // that had already expired.
        return tokens.Length;
    }

    public async Task<int> DeleteUsersSessionsAsync(IEnumerable<string> userIds)
    {
        // Duplicate ids are removed with ordinal comparison so no user is processed or counted
        // twice. The per-user deletions run concurrently, and their counts are summed.
        var counts = await Task.WhenAll(
            userIds.ToHashSet(StringComparer.Ordinal).Select(DeleteUserSessionsAsync)
        );
        return counts.Sum();
    }

    public async Task CreateLoginChallengeAsync(string key, string userId)
    {
        var challengeKey = LoginChallengeKey(key);
        var transaction = _database.CreateTransaction();
        // The attempts field starts at "0" so the failure script has a field to increment.
        _ = transaction.HashSetAsync(
            challengeKey,
            [new HashEntry("userId", userId), new HashEntry("attempts", "0")]
        );
        _ = transaction.KeyExpireAsync(
            challengeKey,
            TimeSpan.FromSeconds(_options.LoginChallengeTtlSeconds)
        );
        if (!await transaction.ExecuteAsync())
        {
            throw new InvalidOperationException("Redis 登录挑战写入事务未能执行");
        }
    }

    public async Task<LoginChallenge?> GetLoginChallengeAsync(string key)
    {
        var values = await _database.HashGetAsync(
            LoginChallengeKey(key),
            ["userId", "attempts"]
        );
        // The challenge counts as absent only when userId is missing; a missing or unparsable
        // attempts value reads as 0.
        if (!values[0].HasValue)
        {
            return null;
        }
        return new LoginChallenge(values[0].ToString(), ParseAttempts(values[1]));
    }

    public async Task<LoginChallenge?> RecordLoginChallengeFailureAsync(
        string key,
        int maximumAttempts
    )
    {
        // The challenge is read before the script runs because the script may delete the hash, and
        // the user id is still needed for the returned value.
        var challenge = await GetLoginChallengeAsync(key);
        if (challenge is null)
        {
            return null;
        }

        var result = await _database.ScriptEvaluateAsync(
            RecordFailureScript,
            [LoginChallengeKey(key)],
            [maximumAttempts]
        );
        var attempts = (int)(long)result;
        // A -1 from the script means the key vanished between the read and the script, and this is
        // reported as null. A count at the limit is still returned even though the hash is now
        // gone.
        return attempts < 0 ? null : new LoginChallenge(challenge.UserId, attempts);
    }

    public Task DeleteLoginChallengeAsync(string key)
    {
        return _database.KeyDeleteAsync(LoginChallengeKey(key));
    }

    public async Task CreateTotpSetupAsync(string token, string userId, string secret)
    {
        var setupKey = TotpSetupKey(token);
        var transaction = _database.CreateTransaction();
        _ = transaction.HashSetAsync(
            setupKey,
            [new HashEntry("userId", userId), new HashEntry("secret", secret)]
        );
        _ = transaction.KeyExpireAsync(
            setupKey,
            TimeSpan.FromSeconds(_options.TotpSetupTtlSeconds)
        );
        if (!await transaction.ExecuteAsync())
        {
            throw new InvalidOperationException("Redis TOTP 绑定状态写入事务未能执行");
        }
    }

    public async Task<TotpSetup?> GetTotpSetupAsync(string token)
    {
        var values = await _database.HashGetAsync(
            TotpSetupKey(token),
            ["userId", "secret"]
        );
        // Both fields must be present; a hash missing either one is treated as no setup.
        return values[0].HasValue && values[1].HasValue
            ? new TotpSetup(values[0].ToString(), values[1].ToString())
            : null;
    }

    public Task DeleteTotpSetupAsync(string token)
    {
        return _database.KeyDeleteAsync(TotpSetupKey(token));
    }

    public void Dispose()
    {
        _connection.Dispose();
    }

    /// <summary>
    /// Keys take the form prefix:kind:id, so the four kinds of state never collide under one
    /// prefix.
    /// </summary>
    private RedisKey SessionKey(string token)
        => _options.RedisPrefix + ":session:" + token;

    private RedisKey UserSessionsKey(string userId)
        => _options.RedisPrefix + ":user-sessions:" + userId;

    private RedisKey LoginChallengeKey(string key)
        => _options.RedisPrefix + ":login-challenge:" + key;

    private RedisKey TotpSetupKey(string token)
        => _options.RedisPrefix + ":totp-setup:" + token;

    private static int ParseAttempts(RedisValue value)
        => int.TryParse(value.ToString(), out var attempts) ? attempts : 0;

    internal static ConfigurationOptions BuildConfiguration(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("redis" or "rediss"))
        {
            throw new InvalidOperationException("REDIS_SESSION_URL/REDIS_URL 必须是有效的 redis:// 或 rediss:// 地址");
        }
        var configuration = new ConfigurationOptions
        {
            Ssl = uri.Scheme == "rediss",
            SslHost = uri.Scheme == "rediss" ? uri.Host : null
        };
        // A URL without a port connects to 6379.
        configuration.EndPoints.Add(uri.Host, uri.IsDefaultPort ? 6379 : uri.Port);
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            // User info of the form a:b sets user a and password b. A value with no colon is taken
            // as the password alone. Both parts are percent-decoded.
            var parts = uri.UserInfo.Split(':', 2);
            if (parts.Length == 2)
            {
                configuration.User = Uri.UnescapeDataString(parts[0]);
                configuration.Password = Uri.UnescapeDataString(parts[1]);
            }
            else
            {
                configuration.Password = Uri.UnescapeDataString(parts[0]);
            }
        }
        return configuration;
    }
}
