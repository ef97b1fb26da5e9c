/*
 * Carries one administration center's location, contacts and schedule data, with every value,
 * times and rooms included, kept as a plain string.
 */
namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Record equality compares all twenty-one strings, so two centers with identical values count as
/// equal.
/// </summary>
internal sealed record AdminCenter(
    string Id,
    string SchoolId,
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
    string Status,
    string Notes,
    string Rooms,
    string UpdatedAt);
