namespace Brilelin.Infrastructure.Candidate;

/// <summary>
/// Candidate 工作流动作轨迹 —— 记录一次在工作流实例上执行的操作。
/// </summary>
/// <param name="Id">动作记录的唯一标识符。</param>
/// <param name="InstanceId">关联的工作流实例 ID。</param>
/// <param name="ActorId">执行操作的用户 ID。</param>
/// <param name="Action">动作类型标识字符串。</param>
/// <param name="Note">用户填写的备注。</param>
/// <param name="FromAssigneeId">操作前的受理人 ID（可为 NULL）。</param>
/// <param name="ToAssigneeId">操作后的受理人 ID（可为 NULL）。</param>
/// <param name="CreatedAt">动作创建时间。</param>
internal sealed record CandidateWorkflowAction(
		string Id,
		string InstanceId,
		string ActorId,
		string Action,
		string Note,
		string? FromAssigneeId,
		string? ToAssigneeId,
		string CreatedAt);
