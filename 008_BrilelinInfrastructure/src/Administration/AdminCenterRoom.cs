/*
 * Holds one room's descriptive fields, tied to a center by CenterId.
 */
namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Positional record: instances with equal values compare equal, and no field is validated.
/// </summary>
internal sealed record AdminCenterRoom(
    string Id,
    string CenterId,
    string Code,
    string Name,
    string Building,
    string Floor,
    int Capacity,
    string SeatPlan,
    int SeatStart,
    int SeatEnd,
    string RoomType,
    string Status,
    string Notes);
