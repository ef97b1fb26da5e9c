/*
 * Immutable positional record of identifier strings plus a status, compared by value.
 */
namespace Brilelin.Infrastructure.Administration;
internal sealed record AdminProfile(
    string Id,
    string UserId,
    string SchoolId,
    string ClassId,
    string Status
);
