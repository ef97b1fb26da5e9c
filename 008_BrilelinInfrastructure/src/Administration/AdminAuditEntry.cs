namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// One admin action.
/// </summary>
internal sealed record AdminAuditEntry(
    string Id,
    string ActorId,
    string Action,
    string Detail,
    string CreatedAt);
