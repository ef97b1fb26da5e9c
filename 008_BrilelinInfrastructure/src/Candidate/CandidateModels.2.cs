namespace Brilelin.Infrastructure.Candidate;

internal sealed record SchoolClassSelection(string SchoolId, string SchoolName, string ClassId, string ClassName);
/// <summary>
/// ActorId and Detail may be null; CreatedAt is stored as text, not a timestamp type.
/// </summary>
internal sealed record CandidateAuditLog(string Id, string? ActorId, string Action, string? Detail, string CreatedAt);
