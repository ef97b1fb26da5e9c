
/*
 * Exposes the public site's branding as a single read-only PublicSiteBranding property.
 */
namespace Brilelin.Application.Public;

public interface IPublicSiteConfiguration
{
    PublicSiteBranding Branding { get; }
}
