namespace Brilelin.Infrastructure.Candidate;

/// <summary>
/// Candidate 角色用户摘要。
/// </summary>
/// <param name="Id">用户 ID。</param>
/// <param name="Username">登录用户名。</param>
/// <param name="Role">用户角色标识。</param>
/// <param name="AdminLevel">管理员级别（可为 NULL）。</param>
/// <param name="SchoolId">所属学校 ID。</param>
/// <param name="ClassId">所属班级 ID（可为 NULL）。</param>
/// <param name="DisplayName">用户显示名称（可为 NULL）。</param>
/// <param name="CandidateNumber">候选人编号（可为 NULL）。</param>
/// <param name="Active">账户是否已激活。</param>
/// <param name="MustChangePassword">是否需要强制修改密码。</param>
/// <param name="TotpEnabled">是否启用了动态验证码认证。</param>
/// <param name="ArchivedAt">归档时间（NULL = 未归档）。</param>
/// <param name="CreatedAt">创建时间。</param>
internal sealed record CandidateUserSummary(
		string Id,
		string Username,
		string Role,
		string? AdminLevel,
		string SchoolId,
		string? ClassId,
		string? DisplayName,
		string? CandidateNumber,
		bool Active,
		bool MustChangePassword,
		bool TotpEnabled,
		string? ArchivedAt,
		string CreatedAt);
