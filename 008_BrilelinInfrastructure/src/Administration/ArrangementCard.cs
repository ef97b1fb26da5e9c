/*
 * Carries one registration's arrangement card data: number, test center details, generation time
 * and assignments.
 */
using System.Collections.Generic;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Record equality checks Assignments with the list's own Equals, not item by item.
/// </summary>
internal sealed record ArrangementCard(
    string RegistrationId,
    string Number,
    string CenterId,
    string TestCenter,
    string CenterCode,
    string CenterAddress,
    string GeneratedAt,
    IReadOnlyList<ArrangementAssignment> Assignments);
