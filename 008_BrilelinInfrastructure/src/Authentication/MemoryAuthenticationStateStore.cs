/*
 * Keeps sessions, login challenges and pending TOTP setups in three in-process concurrent
 * dictionaries, each entry stamped with an absolute UTC expiry taken from the configured TTLs.
 * Expiry is checked when an entry is read, and a missing or expired entry is removed at that point
 * and reported as absent. Callers get new LoginChallenge or TotpSetup records built from the
 * stored entries.
 */
using System.Collections.Concurrent;

namespace Brilelin.Infrastructure.Authentication;

internal sealed class MemoryAuthenticationStateStore(AuthenticationOptions options) : IAuthenticationStateStore
{
    private readonly ConcurrentDictionary<string, ExpiringSession> _sessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, ExpiringChallenge> _challenges = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, ExpiringSetup> _setups = new(StringComparer.Ordinal);

    public string Backend => "memory";
    public int? Database => null;
    public int SessionTtlSeconds => options.SessionTtlSeconds;

    public Task CreateSessionAsync(string token, string userId)
    {
        // Writing through the indexer replaces any session already under this token and restarts
        // its TTL.
        _sessions[token] = new ExpiringSession(userId, ExpiresIn(options.SessionTtlSeconds));

        return Task.CompletedTask;
    }

    public Task<string?> GetSessionUserIdAsync(string token)
    {
        // A session whose expiry equals the current instant already counts as expired; removing an
        // absent key does nothing.
        if (!_sessions.TryGetValue(token, out var session) || session.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            _sessions.TryRemove(token, out _);

            return Task.FromResult<string?>(null);
        }

        return Task.FromResult<string?>(session.UserId);
    }

    public Task DeleteSessionAsync(string token)
    {
        _sessions.TryRemove(token, out _);

        return Task.CompletedTask;
    }

    public Task<int> DeleteUserSessionsAsync(string userId)
    {
        var removed = 0;

        // Removing while enumerating a ConcurrentDictionary is allowed. Only removals this loop
        // wins are counted, and the user's expired sessions count too.
        foreach (var session in _sessions)
        {
            if (session.Value.UserId == userId && _sessions.TryRemove(session.Key, out _))
            {
                removed++;
            }
        }

        return Task.FromResult(removed);
    }

    public async Task<int> DeleteUsersSessionsAsync(IEnumerable<string> userIds)
    {
        var removed = 0;

        // Duplicate ids are collapsed first, so input a, a, b runs the per-user removal twice.
        foreach (var userId in userIds.ToHashSet(StringComparer.Ordinal))
        {
            removed += await DeleteUserSessionsAsync(userId);
        }

        return removed;
    }

    public Task CreateLoginChallengeAsync(string key, string userId)
    {
        // Recreating a challenge under an existing key resets its attempts to zero and restarts
        // its expiry.
        _challenges[key] = new ExpiringChallenge(userId, 0, ExpiresIn(options.LoginChallengeTtlSeconds));

        return Task.CompletedTask;
    }

    public Task<LoginChallenge?> GetLoginChallengeAsync(string key)
    {
        if (!TryGetLive(_challenges, key, out var challenge))
        {
            return Task.FromResult<LoginChallenge?>(null);
        }

        return Task.FromResult<LoginChallenge?>(new LoginChallenge(challenge.UserId, challenge.Attempts));
    }

    public Task<LoginChallenge?> RecordLoginChallengeFailureAsync(string key, int maximumAttempts)
    {
        // Retry loop: the increment is stored only if the entry still equals the one just read,
        // compared by record value; otherwise it re-reads. It ends with null once the key is
        // missing or expired.
        while (TryGetLive(_challenges, key, out var existing))
        {
            // The copy keeps the original expiry, so failures never extend the challenge's
            // lifetime.
            var updated = existing with { Attempts = existing.Attempts + 1 };

            if (!_challenges.TryUpdate(key, updated, existing))
            {
                continue;
            }

            // With maximumAttempts 3 and two earlier failures, Attempts becomes 3, so the
            // challenge is removed but 3 is still returned to the caller.
            if (updated.Attempts >= maximumAttempts)
            {
                _challenges.TryRemove(key, out _);
            }

            return Task.FromResult<LoginChallenge?>(new LoginChallenge(updated.UserId, updated.Attempts));
        }

        return Task.FromResult<LoginChallenge?>(null);
    }

    public Task DeleteLoginChallengeAsync(string key)
    {
        _challenges.TryRemove(key, out _);

        return Task.CompletedTask;
    }

    public Task CreateTotpSetupAsync(string token, string userId, string secret)
    {
        _setups[token] = new ExpiringSetup(userId, secret, ExpiresIn(options.TotpSetupTtlSeconds));

        return Task.CompletedTask;
    }

    public Task<TotpSetup?> GetTotpSetupAsync(string token)
    {
        if (!TryGetLive(_setups, token, out var setup))
        {
            return Task.FromResult<TotpSetup?>(null);
        }

        return Task.FromResult<TotpSetup?>(new TotpSetup(setup.UserId, setup.Secret));
    }

    public Task DeleteTotpSetupAsync(string token)
    {
        _setups.TryRemove(token, out _);

        return Task.CompletedTask;
    }

    /// <summary>
    /// A TTL of zero or less gives an entry that fails the live check on any later read.
    /// </summary>
    private static DateTimeOffset ExpiresIn(int seconds)
        => DateTimeOffset.UtcNow.AddSeconds(seconds);

    private static bool TryGetLive<T>(
        ConcurrentDictionary<string, T> items,
        string key,
        out T item)
        where T : IExpiring
    {
        // Live means strictly later than now. On false, item is default and must not be used.
        if (items.TryGetValue(key, out item!) && item.ExpiresAt > DateTimeOffset.UtcNow)
        {
            return true;
        }

        items.TryRemove(key, out _);
        item = default!;

        return false;
    }

    private sealed record ExpiringSession(string UserId, DateTimeOffset ExpiresAt) : IExpiring;

    private sealed record ExpiringChallenge(string UserId, int Attempts, DateTimeOffset ExpiresAt) : IExpiring;

    private sealed record ExpiringSetup(string UserId, string Secret, DateTimeOffset ExpiresAt) : IExpiring;

    private interface IExpiring
    {
        DateTimeOffset ExpiresAt { get; }
    }
}
