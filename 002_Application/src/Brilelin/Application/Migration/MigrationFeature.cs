/*
 * Pairs a feature area with a native flag and a route prefix string.
 */
using Brilelin.Domain.Migration;

namespace Brilelin.Application.Migration;

public sealed record MigrationFeature(
    FeatureArea Area,
    bool Native,
    string RoutePrefix);
