
/*
 * Bundles read-only lists of centers, rooms, changes and change rooms into one record value.
 */
namespace Brilelin.Infrastructure.Administration;

internal sealed record AdminCenterSnapshot(
    IReadOnlyList<AdminCenter> Centers,
    IReadOnlyList<AdminCenterRoom> Rooms,
    IReadOnlyList<AdminCenterChange> Changes,
    IReadOnlyList<AdminCenterChangeRoom> ChangeRooms);
