namespace Brilelin.Domain.Migration;

/// <summary>
/// The feature area a <see cref="Brilelin.Application.Migration.MigrationFeature"/> names. No caller
/// names an area yet, so it declares none.
/// </summary>
public enum FeatureArea
{
}
