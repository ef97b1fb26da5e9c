/*
 * Builds an in-memory province, city and district lookup from an embedded JavaScript resource. The
 * constructor keeps only the text after the export marker, drops a trailing semicolon and parses
 * the rest as a JSON array. Resolve then checks that a code triple forms one consistent chain and
 * returns its codes and names.
 */
using System.Reflection;
using System.Text.Json;

namespace Brilelin.Infrastructure.Candidate;

internal sealed class RegionCatalog
{
    private const string Marker = "export const chinaRegions = ";
    private readonly IReadOnlyDictionary<string, Province> _provinces;

    public RegionCatalog()
    {
        var assembly = typeof(RegionCatalog).Assembly;
        // Single throws unless exactly one resource name ends with this file name.
        var resource = assembly.GetManifestResourceNames().Single(name => name.EndsWith("china-regions.js", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("无法读取内嵌行政区划数据");
        using var reader = new StreamReader(stream);
        var content = reader.ReadToEnd();
        var markerIndex = content.IndexOf(Marker, StringComparison.Ordinal);
        if (markerIndex < 0) throw new InvalidOperationException("行政区划数据格式无效");
        // The text after the marker must be strict JSON; JavaScript-only syntax such as unquoted
        // keys would make deserialization throw.
        var json = content[(markerIndex + Marker.Length)..].Trim();
        if (json.EndsWith(';')) json = json[..^1];
        var provinces = JsonSerializer.Deserialize<Province[]>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("行政区划数据为空");
        // Duplicate province codes make ToDictionary throw at startup.
        _provinces = provinces.ToDictionary(item => item.Code, StringComparer.Ordinal);
    }

    public ResolvedRegion? Resolve(string provinceCode, string cityCode, string districtCode)
    {
        // Null codes become empty strings and surrounding whitespace is ignored.
        var province = (provinceCode ?? string.Empty).Trim();
        var cityKey = (cityCode ?? string.Empty).Trim();
        var districtKey = (districtCode ?? string.Empty).Trim();
        if (!_provinces.TryGetValue(province, out var provinceItem)) return null;
        // The district must belong to the matched city, and the city to the province; any mismatch
        // returns null.
        var city = provinceItem.Cities.FirstOrDefault(item => item.Code == cityKey);
        var district = city?.Districts.FirstOrDefault(item => item.Code == districtKey);
        return city is not null && district is not null
            ? new ResolvedRegion(provinceItem.Code, provinceItem.Name, city.Code, city.Name,
                district.Code, district.Name)
            : null;
    }

    /// <summary>
    /// Property names match case-insensitively, and a missing required property makes
    /// deserialization throw.
    /// </summary>
    private sealed class Province
    {
        public required string Code { get; init; }
        public required string Name { get; init; }
        public required City[] Cities { get; init; }
    }

    private sealed class City
    {
        public required string Code { get; init; }
        public required string Name { get; init; }
        public required District[] Districts { get; init; }
    }

    private sealed class District
    {
        public required string Code { get; init; }
        public required string Name { get; init; }
    }
}
