/*
 * Groups the fields of one center change request, with its location, contacts, review status and
 * timestamps, into a single immutable value, storing every field as a string.
 */
namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// As a positional record, two instances are equal only when all twenty-six strings match, and a
/// `with` expression builds a new instance rather than altering this one.
/// </summary>
internal sealed record AdminCenterChange(
    string Id,
    string CenterId,
    string SchoolId,
    string RequestType,
    string Code,
    string Name,
    string ProvinceCode,
    string ProvinceName,
    string CityCode,
    string CityName,
    string DistrictCode,
    string DistrictName,
    string Address,
    string Contact,
    string ManagerName,
    string ManagerPhone,
    string EmergencyPhone,
    string GateOpenTime,
    string Transport,
    string CenterStatus,
    string Notes,
    string Status,
    string ReviewNote,
    string RequestedBy,
    string CreatedAt,
    string ReviewedAt);
