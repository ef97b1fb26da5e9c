/*
 * Handles self-registration, password login with an optional TOTP second step, session lookup,
 * password changes, and enabling, regenerating and disabling TOTP. Each session-based call first
 * resolves the caller through CurrentUserAsync: the session token maps to a user id in the state
 * store, that id maps to a user in the repository, and the user is kept only if CanLogin passes.
 * TOTP login takes two calls joined by a random challenge held in the state store. TOTP setup also
 * takes two calls, joined by a pending secret stored under the session token. Every method returns
 * a status code, a JSON body with an "ok" flag, and an optional Set-Cookie value; changes are
 * saved through the repository together with a log id, an action text and an actor.
 */
using Brilelin.Application.Authentication;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Brilelin.Infrastructure.Authentication;

internal sealed class AuthenticationService : IAuthenticationService
{
    /// <summary>
    /// Assigned only in the constructor. The repository holds persistent user data, while the state
    /// store holds sessions, login challenges and pending TOTP setups.
    /// </summary>
    private AuthenticationRepository _repository;
    private IAuthenticationStateStore _stateStore;
    private PasswordCompatibilityService _passwords;
    private TotpCompatibilityService _totp;
    private AuthenticationOptions _options;

    public AuthenticationService(AuthenticationRepository repository, IAuthenticationStateStore state, PasswordCompatibilityService passwords, TotpCompatibilityService totp, AuthenticationOptions options)
    {
        _repository = repository;
        _stateStore = state;
        _passwords = passwords;
        _totp = totp;
        _options = options;
    }

    /// <summary>
    /// The name is trimmed and cut to 30 characters, and the gender must equal one of the two
    /// accepted values after trimming. The password is length-checked without trimming and is
    /// hashed before it reaches the repository. No session is issued; on success the caller gets
    /// status 201 and the generated registration number to log in with.
    /// </summary>
    public async Task<AuthenticationEndpointResult> RegisterAsync(string name, string gender, string password, string schoolId, string classId, CancellationToken cancellationToken)
    {
        string cleanName = Clean(name, 30);
        string cleanGender = Clean(gender, 10);
        if (cleanName.Length == 0 || (cleanGender != "男" && cleanGender != "女"))
        {
            return Error(400, "请填写姓名并选择性别");
        }
        if (password.Length < 8)
        {
            return Error(400, "密码至少需要 8 位");
        }
        // The repository reports failure by returning no registration number, along with its own
        // status code and an optional message. Null school and class ids become empty strings
        // through Clean.
        RegistrationCreationResult created = await _repository.CreateSelfRegisteredCandidateAsync(cleanName, cleanGender, Clean(schoolId, 64), Clean(classId, 64), _passwords.Hash(password), cancellationToken);
        if (created.RegistrationNumber == null)
        {
            return Error(created.StatusCode, created.ErrorMessage ?? "自主注册失败");
        }
        return new AuthenticationEndpointResult(201, new JsonObject { ["ok"] = true, ["registrationNumber"] = created.RegistrationNumber, ["message"] = "报名号已生成，请使用该号码登录并补全个人信息" }, null);
    }

    /// <summary>
    /// A missing or invalid session is not an error here: the response is 200 with a null user. The
    /// profile is loaded only for candidates, and admins also get a permission list and a scope
    /// label.
    /// </summary>
    public async Task<AuthenticationEndpointResult> GetCurrentUserAsync(string sessionToken, CancellationToken cancellationToken)
    {
        AuthenticationUser user = await CurrentUserAsync(sessionToken, cancellationToken);
        if (user == null)
        {
            return Success(new JsonObject { ["ok"] = true, ["user"] = null });
        }
        JsonObject response = new() { ["ok"] = true, ["user"] = SafeUser(user) };
        response["profile"] = (user.Role == "candidate") ? await _repository.GetCandidateProfileAsync(user.Id, cancellationToken) : null;
        if (user.Role == "admin")
        {
            // A null level counts as "super", which yields ["*"]. A level missing from
            // PermissionsByLevel yields an empty array.
            string level = user.AdminLevel ?? "super";
            response["permissions"] = new JsonArray((from value in (PermissionsByLevel.GetValueOrDefault(level) ?? Array.Empty<string>())
                                                     select JsonValue.Create(value)).ToArray());
            response["scopeLabel"] = await _repository.GetAdminScopeLabelAsync(user, cancellationToken);
        }
        return Success(response);
    }

    /// <summary>
    /// The account is trimmed, capped at 120 characters and lowercased, so lookups ignore case.
    /// Unknown, inactive, archived and wrong-password cases all return the same 401. For a null
    /// user, CanLogin short-circuits, so Verify never sees a null hash.
    /// </summary>
    public async Task<AuthenticationEndpointResult> LoginAsync(string username, string password, CancellationToken cancellationToken)
    {
        string account = Clean(username, 120).ToLowerInvariant();
        AuthenticationUser user = await _repository.FindUserByAccountAsync(account, cancellationToken);
        if (!CanLogin(user) || !_passwords.Verify(password, user.PasswordHash))
        {
            return Error(401, "账号或密码不正确");
        }
        if (user.TotpEnabled)
        {
            // 32 random bytes encode to 44 base64 characters with one '=' pad, which leaves 43
            // URL-safe characters once the pad is removed. No session exists yet; the client must
            // send this value to CompleteTotpLoginAsync.
            string challenge = Base64Url(RandomNumberGenerator.GetBytes(32));
            await _stateStore.CreateLoginChallengeAsync(challenge, user.Id);
            return Success(new JsonObject { ["ok"] = true, ["requiresTotp"] = true, ["challenge"] = challenge });
        }
        return await IssueSessionAsync(user);
    }

    /// <summary>
    /// The challenge is discarded once it is missing or has reached 5 failed attempts. The user is
    /// reloaded because the account may have been deactivated, or TOTP turned off, since the
    /// password step. The TOTP step or the reduced recovery list is saved before the challenge is
    /// deleted and the session issued.
    /// </summary>
    public async Task<AuthenticationEndpointResult> CompleteTotpLoginAsync(string challenge, string code, CancellationToken cancellationToken)
    {
        LoginChallenge loginChallenge = await _stateStore.GetLoginChallengeAsync(challenge);
        if (loginChallenge == null || loginChallenge.Attempts >= 5)
        {
            await _stateStore.DeleteLoginChallengeAsync(challenge);
            return Error(401, "验证请求已过期，请重新输入账号和密码");
        }
        AuthenticationUser user = await _repository.FindUserByIdAsync(loginChallenge.UserId, cancellationToken);
        if (!CanLogin(user) || !user.TotpEnabled)
        {
            await _stateStore.DeleteLoginChallengeAsync(challenge);
            return Error(401, "验证请求已失效，请重新登录");
        }
        SecondFactorResult verified = VerifySecondFactor(user, code);
        if (verified == null)
        {
            // The store counts the failure against a limit of 5. A null result means the challenge
            // is already gone, and a count of 5 tells the user to start over.
            LoginChallenge failed = await _stateStore.RecordLoginChallengeFailureAsync(challenge, 5);
            return Error(401, failed == null ? "验证请求已过期，请重新输入账号和密码" : ((failed.Attempts >= 5) ? "验证失败次数过多，请重新登录" : "验证码或恢复码不正确"));
        }
        string logId = null;
        string logAction = null;
        string logActor = null;
        // Saving the accepted step lets VerifySecondFactor reject the same code on a later login.
        // Only recovery-code logins pass a log entry; TOTP logins send null log fields.
        if (verified.Type == SecondFactorType.Totp)
        {
            user.TotpLastUsedStep = verified.Step;
        }
        else
        {
            user.TotpRecoveryCodes = verified.RecoveryCodes;
            logId = Uid("log");
            logAction = "使用 TOTP 恢复码登录";
            logActor = user.Username;
        }
        await _repository.UpdateTotpSecurityAsync(user, logId, logAction, logActor, cancellationToken);
        await _stateStore.DeleteLoginChallengeAsync(challenge);
        AuthenticationEndpointResult result = await IssueSessionAsync(user);
        // Added to the body produced by IssueSessionAsync so the client can tell the user that a
        // recovery code was used up.
        result.Body["usedRecoveryCode"] = verified.Type == SecondFactorType.Recovery;
        return result;
    }

    /// <summary>
    /// The checks run in order: session, current password, new password of at least 8 characters,
    /// new password different from the old one. A successful change also clears MustChangePassword.
    /// The log actor is the prefixed candidate number for candidates and the username for everyone
    /// else.
    /// </summary>
    public async Task<AuthenticationEndpointResult> ChangePasswordAsync(string sessionToken, string currentPassword, string newPassword, CancellationToken cancellationToken)
    {
        AuthenticationUser user = await CurrentUserAsync(sessionToken, cancellationToken);
        if (user == null)
        {
            return Error(401, "请先登录");
        }
        if (!_passwords.Verify(currentPassword, user.PasswordHash))
        {
            return Error(400, "当前密码不正确");
        }
        if (newPassword.Length < 8)
        {
            return Error(400, "新密码至少需要 8 位");
        }
        if (newPassword == currentPassword)
        {
            return Error(400, "新密码不能与当前密码相同");
        }
        user.PasswordHash = _passwords.Hash(newPassword);
        user.MustChangePassword = false;
        string actor = user.Role == "candidate" ? "报名号 " + user.CandidateNumber : user.Username;
        await _repository.UpdatePasswordAsync(user, Uid("log"), "修改登录密码", actor, cancellationToken);
        return Success(new JsonObject { ["ok"] = true, ["user"] = SafeUser(user) });
    }

    public async Task<AuthenticationEndpointResult> GetTotpStatusAsync(string sessionToken, CancellationToken cancellationToken)
    {
        AuthenticationUser user = await CurrentUserAsync(sessionToken, cancellationToken);
        // The remaining count is reported as 0 whenever TOTP is off, whatever list is stored.
        return (user == null) ? Error(401, "请先登录") : Success(new JsonObject { ["ok"] = true, ["enabled"] = user.TotpEnabled, ["recoveryCodesRemaining"] = user.TotpEnabled ? user.TotpRecoveryCodes.Count : 0 });
    }

    /// <summary>
    /// The current password must be re-entered, and accounts still on their initial password are
    /// refused. The account label in the URI is the candidate number when present, otherwise the
    /// username. The pending secret is stored under this session token, so EnableTotpAsync must be
    /// called from the same session.
    /// </summary>
    public async Task<AuthenticationEndpointResult> BeginTotpSetupAsync(string sessionToken, string currentPassword, CancellationToken cancellationToken)
    {
        AuthenticationUser user = await CurrentUserAsync(sessionToken, cancellationToken);
        if (user == null)
        {
            return Error(401, "请先登录");
        }
        if (user.MustChangePassword)
        {
            return Error(400, "请先修改初始密码，再启用二次验证");
        }
        if (user.TotpEnabled)
        {
            return Error(409, "当前账号已经启用 TOTP 二次验证");
        }
        if (!_passwords.Verify(currentPassword, user.PasswordHash))
        {
            return Error(400, "当前密码不正确");
        }
        string issuer = Clean(await _repository.GetOrganizationNameAsync(cancellationToken), 80);
        string secret = _totp.CreateSecret();
        string uri = _totp.BuildOtpAuthUri(secret, user.CandidateNumber ?? user.Username, issuer);
        await _stateStore.CreateTotpSetupAsync(sessionToken, user.Id, secret);
        return Success(new JsonObject { ["ok"] = true, ["secret"] = secret, ["uri"] = uri, ["qrCode"] = CreateQrCodeDataUrl(uri), ["expiresIn"] = 600 });
    }

    /// <summary>
    /// The pending setup must exist and belong to the current user; if not, it is deleted. A wrong
    /// code leaves the setup in place so the user can retry. On success the secret is stored
    /// encrypted, and only hashes of the 8 new recovery codes are kept. The plain codes appear only
    /// in this response.
    /// </summary>
    public async Task<AuthenticationEndpointResult> EnableTotpAsync(string sessionToken, string code, CancellationToken cancellationToken)
    {
        AuthenticationUser user = await CurrentUserAsync(sessionToken, cancellationToken);
        if (user == null)
        {
            return Error(401, "请先登录");
        }
        TotpSetup setup = await _stateStore.GetTotpSetupAsync(sessionToken);
        if (setup == null || setup.UserId != user.Id)
        {
            await _stateStore.DeleteTotpSetupAsync(sessionToken);
            return Error(400, "绑定信息已过期，请重新开始");
        }
        long? step = _totp.Verify(code, setup.Secret);
        if (!step.HasValue)
        {
            return Error(400, "动态验证码不正确，请确认设备时间准确后重试");
        }
        IReadOnlyList<string> recoveryCodes = _totp.CreateRecoveryCodes(8);
        user.TotpEnabled = true;
        user.TotpSecretEncrypted = _totp.EncryptSecret(setup.Secret);
        user.TotpRecoveryCodes = recoveryCodes.Select(_totp.HashRecoveryCode).ToArray();
        // Recording the step used to confirm setup stops that same code from also passing the
        // first TOTP login.
        user.TotpLastUsedStep = step;
        await _repository.UpdateTotpSecurityAsync(user, Uid("log"), "启用 TOTP 二次验证", user.Username, cancellationToken);
        await _stateStore.DeleteTotpSetupAsync(sessionToken);
        return Success(new JsonObject { ["ok"] = true, ["recoveryCodes"] = new JsonArray(recoveryCodes.Select(value => JsonValue.Create(value)).ToArray()), ["user"] = SafeUser(user) });
    }

    /// <summary>
    /// Needs both the password and a second factor, and either a TOTP code or a recovery code is
    /// accepted. The reduced list from a recovery code is ignored because the whole list is
    /// replaced with 8 fresh codes.
    /// </summary>
    public async Task<AuthenticationEndpointResult> RegenerateRecoveryCodesAsync(string sessionToken, string currentPassword, string code, CancellationToken cancellationToken)
    {
        AuthenticationUser user = await CurrentUserAsync(sessionToken, cancellationToken);
        if (user == null)
        {
            return Error(401, "请先登录");
        }
        if (!user.TotpEnabled)
        {
            return Error(400, "当前账号尚未启用 TOTP 二次验证");
        }
        if (!_passwords.Verify(currentPassword, user.PasswordHash))
        {
            return Error(400, "当前密码不正确");
        }
        SecondFactorResult verified = VerifySecondFactor(user, code);
        if (verified == null)
        {
            return Error(400, "动态验证码或恢复码不正确");
        }
        IReadOnlyList<string> recoveryCodes = _totp.CreateRecoveryCodes(8);
        user.TotpRecoveryCodes = recoveryCodes.Select(_totp.HashRecoveryCode).ToArray();
        if (verified.Type == SecondFactorType.Totp)
        {
            user.TotpLastUsedStep = verified.Step;
        }
        await _repository.UpdateTotpSecurityAsync(user, Uid("log"), "重新生成 TOTP 恢复码", user.Username, cancellationToken);
        return Success(new JsonObject { ["ok"] = true, ["recoveryCodes"] = new JsonArray(recoveryCodes.Select(value => JsonValue.Create(value)).ToArray()) });
    }

    /// <summary>
    /// After the password and second-factor checks pass, all TOTP fields are cleared. Any pending
    /// setup under this session is removed too.
    /// </summary>
    public async Task<AuthenticationEndpointResult> DisableTotpAsync(string sessionToken, string currentPassword, string code, CancellationToken cancellationToken)
    {
        AuthenticationUser user = await CurrentUserAsync(sessionToken, cancellationToken);
        if (user == null)
        {
            return Error(401, "请先登录");
        }
        if (!user.TotpEnabled)
        {
            return Error(400, "当前账号尚未启用 TOTP 二次验证");
        }
        if (!_passwords.Verify(currentPassword, user.PasswordHash))
        {
            return Error(400, "当前密码不正确");
        }
        if (VerifySecondFactor(user, code) == null)
        {
            return Error(400, "动态验证码或恢复码不正确");
        }
        user.TotpEnabled = false;
        user.TotpSecretEncrypted = null;
        user.TotpRecoveryCodes = Array.Empty<string>();
        user.TotpLastUsedStep = null;
        await _repository.UpdateTotpSecurityAsync(user, Uid("log"), "关闭 TOTP 二次验证", user.Username, cancellationToken);
        await _stateStore.DeleteTotpSetupAsync(sessionToken);
        return Success(new JsonObject { ["ok"] = true, ["user"] = SafeUser(user) });
    }

    /// <summary>
    /// The clearing cookie is returned even when the token is empty. Max-Age=0 makes the browser
    /// drop hz_session, and the name and path must match the cookie IssueSessionAsync sets.
    /// </summary>
    public async Task<AuthenticationEndpointResult> LogoutAsync(string sessionToken, CancellationToken cancellationToken)
    {
        if (sessionToken.Length > 0)
        {
            await _stateStore.DeleteSessionAsync(sessionToken);
        }
        return new AuthenticationEndpointResult(200, new JsonObject { ["ok"] = true }, "hz_session=; Path=/; HttpOnly; SameSite=Strict; Max-Age=0");
    }

    /// <summary>
    /// Returns null for an empty token, an unknown session, or an inactive or archived account. As
    /// a result, deactivating an account blocks its existing sessions from the next request on. The
    /// token must not be null, because its Length is read.
    /// </summary>
    private async Task<AuthenticationUser> CurrentUserAsync(string sessionToken, CancellationToken cancellationToken)
    {
        if (sessionToken.Length == 0)
        {
            return null;
        }
        string userId = await _stateStore.GetSessionUserIdAsync(sessionToken);
        if (userId == null)
        {
            return null;
        }
        AuthenticationUser user = await _repository.FindUserByIdAsync(userId, cancellationToken);
        return CanLogin(user) ? user : null;
    }

    private async Task<AuthenticationEndpointResult> IssueSessionAsync(AuthenticationUser user)
    {
        // 32 random bytes become a 64-character lowercase hex token.
        string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        await _stateStore.CreateSessionAsync(token, user.Id);
        string secure = _options.Production ? "; Secure" : string.Empty;
        // Secure is added only in production. Max-Age comes from the store's session TTL, so the
        // cookie's lifetime follows the stored session's.
        string cookie = $"hz_session={token}; Path=/; HttpOnly; SameSite=Strict{secure}; Max-Age={_stateStore.SessionTtlSeconds}";
        return new AuthenticationEndpointResult(200, new JsonObject { ["ok"] = true, ["user"] = SafeUser(user) }, cookie);
    }

    /// <summary>
    /// Returns null on any failure. A trimmed code of exactly 6 ASCII digits is checked as TOTP,
    /// and anything else is treated as a recovery code. For example, " 123456 " goes down the TOTP
    /// path. The last used step is passed in so that a code already accepted is refused.
    /// </summary>
    private SecondFactorResult VerifySecondFactor(AuthenticationUser user, string code)
    {
        if (!user.TotpEnabled || string.IsNullOrWhiteSpace(user.TotpSecretEncrypted))
        {
            return null;
        }
        try
        {
            string trimmed = code.Trim();
            IReadOnlyList<string> remaining;
            if (trimmed.Length == 6 && trimmed.All(char.IsAsciiDigit))
            {
                long? step = _totp.Verify(trimmed, _totp.DecryptSecret(user.TotpSecretEncrypted), user.TotpLastUsedStep);
                return (!step.HasValue) ? null : new SecondFactorResult(SecondFactorType.Totp, step, null);
            }
            // ConsumeRecoveryCode returns the remaining hashed codes, or null when the code
            // matches none of them.
            remaining = _totp.ConsumeRecoveryCode(trimmed, user.TotpRecoveryCodes);
            return (remaining == null) ? null : new SecondFactorResult(SecondFactorType.Recovery, null, remaining);
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the client-facing user object; the password hash, the TOTP secret and the recovery
    /// codes are left out. adminLevel is null for non-admins and defaults to "super" for admins,
    /// and archived is derived from ArchivedAt.
    /// </summary>
    private static JsonObject SafeUser(AuthenticationUser user)
    {
        JsonObject result = new() { ["id"] = user.Id, ["username"] = user.Username, ["role"] = user.Role };
        string adminLevel;
        if (!(user.Role == "admin"))
        {
            adminLevel = null;
        }
        else
        {
            adminLevel = user.AdminLevel ?? "super";
        }
        result["adminLevel"] = adminLevel;
        result["schoolId"] = JsonValue.Create(user.SchoolId);
        result["classId"] = JsonValue.Create(user.ClassId);
        result["displayName"] = user.DisplayName;
        result["candidateNumber"] = JsonValue.Create(user.CandidateNumber);
        result["mustChangePassword"] = user.MustChangePassword;
        result["totpEnabled"] = user.TotpEnabled;
        result["archived"] = user.ArchivedAt != null;
        return result;
    }

    private static bool CanLogin(AuthenticationUser user)
    {
        // Used both at login and on every session lookup. A user must exist, be active and not be
        // archived.
        return user != null && user.Active && user.ArchivedAt == null;
    }

    private static AuthenticationEndpointResult Success(JsonObject body)
    {
        return new AuthenticationEndpointResult(200, body, null);
    }

    private static AuthenticationEndpointResult Error(int statusCode, string message)
    {
        return new AuthenticationEndpointResult(statusCode, new JsonObject { ["ok"] = false, ["message"] = message }, null);
    }

    /// <summary>
    /// Null becomes empty, then the value is trimmed and truncated. For example, "  ab cd " with
    /// maximum 3 gives "ab ", because truncation happens after trimming.
    /// </summary>
    private static string Clean(string value, int maximum)
    {
        string trimmed = (value ?? string.Empty).Trim();
        return trimmed[..Math.Min(trimmed.Length, maximum)];
    }

    private static string CreateQrCodeDataUrl(string uri)
    {
        using QRCodeGenerator generator = new();
        using QRCodeData data = generator.CreateQrCode(uri, QRCodeGenerator.ECCLevel.Q);
        using PngByteQRCode png = new(data);
        return "data:image/png;base64," + Convert.ToBase64String(png.GetGraphic(10));
    }

    private static string Base64Url(byte[] value)
    {
        // Converts to URL-safe base64 with no padding, so the challenge can travel in URLs and
        // JSON unchanged.
        return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static string Uid(string prefix)
    {
        // Produces prefix, a base-36 millisecond timestamp and 8 hex characters from 4 random
        // bytes, joined by underscores.
        return $"{prefix}_{ToBase36(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())}_{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4))}";
    }

    private static string ToBase36(long value)
    {
        // 16 characters are enough, since the largest long needs 13 base-36 digits. The do-while
        // loop makes a value of 0 produce "0". For example, 71 gives 71 % 36 = 35 ('z'), then 1
        // ('1'), which reads "1z".
        Span<char> buffer = stackalloc char[16];
        int position = buffer.Length;
        do
        {
            buffer[--position] = "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(value % 36L)];
            value /= 36L;
        } while (value > 0L);
        return new string(buffer[position..]);
    }

    /// <summary>
    /// Keys are matched ordinally and case-sensitively. "super" gets the "*" wildcard, and "class"
    /// is "school" without candidates.write, centers.read and centers.write.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> PermissionsByLevel = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["super"] = new string[1] { "*" },
        ["school"] = new string[12] { "dashboard.read", "candidates.read", "candidates.write", "candidates.review", "registrations.read", "registrations.review", "payments.read", "payments.write", "results.read", "centers.read", "centers.write", "workflows.inbox" },
        ["class"] = new string[9] { "dashboard.read", "candidates.read", "candidates.review", "registrations.read", "registrations.review", "payments.read", "payments.write", "results.read", "workflows.inbox" }
    };

    /// <summary>
    /// Step is set only for Totp results; RecoveryCodes holds the remaining hashed codes and is set
    /// only for Recovery results.
    /// </summary>
    private sealed record SecondFactorResult(SecondFactorType Type, long? Step, IReadOnlyList<string> RecoveryCodes);

    private enum SecondFactorType
    {
        Totp,
        Recovery
    }
}
