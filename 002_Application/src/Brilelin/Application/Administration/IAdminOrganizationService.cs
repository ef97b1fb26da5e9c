/*
 * Declares admin writes over schools, classes and admin accounts, plus one self-registration
 * setting. Creates take only a JSON body, while updates are keyed by schoolId, classId or adminId.
 * Each member returns an AdminEndpointResult.
 */
using System.Text.Json.Nodes;
using Brilelin.Application.Authentication;

namespace Brilelin.Application.Administration;

public interface IAdminOrganizationService
{
    Task<AdminEndpointResult> CreateSchoolAsync(
        string sessionToken,
        JsonObject body,
        CancellationToken cancellationToken);
    Task<AdminEndpointResult> UpdateSchoolAsync(
        string sessionToken,
        string schoolId,
        JsonObject body,
        CancellationToken cancellationToken);
    Task<AdminEndpointResult> CreateClassAsync(
        string sessionToken,
        JsonObject body,
        CancellationToken cancellationToken);
    Task<AdminEndpointResult> UpdateClassAsync(
        string sessionToken,
        string classId,
        JsonObject body,
        CancellationToken cancellationToken);
    Task<AdminEndpointResult> CreateAdminAsync(
        string sessionToken,
        JsonObject body,
        CancellationToken cancellationToken);
    Task<AdminEndpointResult> UpdateAdminAsync(
        string sessionToken,
        string adminId,
        JsonObject body,
        CancellationToken cancellationToken);
    /// <summary>
    /// Takes no body, so the caller supplies nothing to the reset beyond the adminId.
    /// </summary>
    Task<AdminEndpointResult> ResetAdminPasswordAsync(
        string sessionToken,
        string adminId,
        CancellationToken cancellationToken);
    /// <summary>
    /// Takes no id at all, only a body, unlike the keyed updates above.
    /// </summary>
    Task<AdminEndpointResult> UpdateSelfRegistrationAsync(
        string sessionToken,
        JsonObject body,
        CancellationToken cancellationToken);
}
