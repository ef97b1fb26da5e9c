using Brilelin.Application.Public;

namespace Brilelin.Infrastructure.Public;

/// <summary>
/// Public-site branding from the environment. An organization value left unset there is taken from
/// the organization row when the home page is built; the homepage texts fall back to defaults.
/// </summary>
public sealed class PublicSiteConfiguration(PublicSiteBranding branding) : IPublicSiteConfiguration
{
    public PublicSiteBranding Branding { get; } = branding;

    public static PublicSiteConfiguration FromEnvironment() => new(new PublicSiteBranding(
        new PublicOrganization(
            Value("PUBLIC_ORGANIZATION_NAME", ""),
            Value("PUBLIC_ORGANIZATION_CODE", ""),
            Value("PUBLIC_ORGANIZATION_PHONE", ""),
            Value("PUBLIC_ORGANIZATION_ADDRESS", ""),
            Value("PUBLIC_ORGANIZATION_EMAIL", "")),
        new PublicSiteCopy(
            Value("PUBLIC_HERO_EYEBROW", "考试信息服务平台"),
            Value("PUBLIC_HERO_TITLE", "考试报名、准考证与成绩"),
            Value("PUBLIC_HERO_HIGHLIGHT", "一站办理"),
            Value("PUBLIC_HERO_DESCRIPTION", "考生在线报名、打印准考证、查询成绩与录取结果；公示信息可在此核验。"),
            Value("PUBLIC_FOOTER_NOTICE", "本平台公示信息以考试机构正式发布为准。"))));

    private static string Value(string name, string fallback)
        => Environment.GetEnvironmentVariable(name)?.Trim() is { Length: > 0 } value ? value : fallback;
}
