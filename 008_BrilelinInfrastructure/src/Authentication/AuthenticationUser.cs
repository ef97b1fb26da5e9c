namespace Brilelin.Infrastructure.Authentication;

/// <summary>
/// users 表中的一行，供登录与管理端授权使用；密码与 TOTP 字段在写回前可被修改。
/// </summary>
public sealed class AuthenticationUser
{
    public string Id { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string? CandidateNumber { get; init; }
    /// <summary>
    /// Identity and role fields are init-only; only the password hash, the must-change flag and the
    /// TOTP fields can be reassigned.
    /// </summary>
    public string PasswordHash { get; set; } = string.Empty;
    public string Role { get; init; } = string.Empty;
    public string? AdminLevel { get; init; }
    public string? SchoolId { get; init; }
    public string? ClassId { get; init; }
    public bool Active { get; init; }
    public bool MustChangePassword { get; set; }
    public bool TotpEnabled { get; set; }
    public string? TotpSecretEncrypted { get; set; }
    /// <summary>
    /// Starts as an empty list, not null.
    /// </summary>
    public IReadOnlyList<string> TotpRecoveryCodes { get; set; } = [];
    public long? TotpLastUsedStep { get; set; }
    public string? ArchivedAt { get; init; }
    public string DisplayName { get; init; } = string.Empty;
}
