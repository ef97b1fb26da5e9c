/*
 * Carries one generated batch entry's ids, password hash, names and timestamps as plain strings.
 */
namespace Brilelin.Infrastructure.Administration;
/// <summary>
/// Record equality compares all eleven fields, including both timestamps.
/// </summary>
internal sealed record GeneratedBatchCandidate(string UserId, string CandidateNumber, string PasswordHash, string DisplayName, string SchoolId, string ClassId, string CreatedAt, string ProfileId, string SchoolName, string ClassName, string UpdatedAt);
