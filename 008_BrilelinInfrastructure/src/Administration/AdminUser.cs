/*
 * Immutable account snapshot; ArchivedAt and CreatedAt stay plain strings, never parsed here.
 */
namespace Brilelin.Infrastructure.Administration;
/// <summary>
/// Value equality compares all thirteen members, including the three flags.
/// </summary>
internal sealed record AdminUser(
    string Id,
    string Username,
    string Role,
    string AdminLevel,
    string SchoolId,
    string ClassId,
    string DisplayName,
    string CandidateNumber,
    bool Active,
    bool MustChangePassword,
    bool TotpEnabled,
    string ArchivedAt,
    string CreatedAt
);
