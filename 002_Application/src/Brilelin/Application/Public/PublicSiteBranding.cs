/*
 * Groups organization contact details and site text into one immutable branding record that
 * compares by value.
 */
namespace Brilelin.Application.Public;

public sealed record PublicSiteBranding(PublicOrganization Organization, PublicSiteCopy SiteCopy);

public sealed record PublicOrganization(
    string Name,
    string Code,
    string Phone,
    string Address,
    string Email);

/// <summary>
/// Every hero and footer string is a required positional parameter, with no defaults.
/// </summary>
public sealed record PublicSiteCopy(
    string HeroEyebrow,
    string HeroTitle,
    string HeroHighlight,
    string HeroDescription,
    string FooterNotice);
