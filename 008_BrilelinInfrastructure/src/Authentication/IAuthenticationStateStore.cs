/*
 * Declares an asynchronous store for authentication state held under string tokens or keys. It
 * covers sessions that map a token to a user id, login challenges whose failures are recorded
 * against a maximum attempt count, and pending TOTP setups holding a secret. It also exposes
 * backend name, database number and session lifetime.
 */
namespace Brilelin.Infrastructure.Authentication;

internal interface IAuthenticationStateStore
{
    string Backend { get; }
    int? Database { get; }
    int SessionTtlSeconds { get; }
    Task CreateSessionAsync(string token, string userId);
    Task<string?> GetSessionUserIdAsync(string token);
    Task DeleteSessionAsync(string token);
    Task<int> DeleteUserSessionsAsync(string userId);
    Task<int> DeleteUsersSessionsAsync(IEnumerable<string> userIds);
    Task CreateLoginChallengeAsync(string key, string userId);
    Task<LoginChallenge?> GetLoginChallengeAsync(string key);
    Task<LoginChallenge?> RecordLoginChallengeFailureAsync(string key, int maximumAttempts);
    Task DeleteLoginChallengeAsync(string key);
    Task CreateTotpSetupAsync(string token, string userId, string secret);
    Task<TotpSetup?> GetTotpSetupAsync(string token);
    Task DeleteTotpSetupAsync(string token);
}
