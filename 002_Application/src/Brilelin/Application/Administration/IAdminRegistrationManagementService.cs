/*
 * Declares two admin actions on one registration, a review and a payment update, both keyed by
 * registrationId with a JSON body.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Brilelin.Application.Administration;

public interface IAdminRegistrationManagementService
{
    Task<AdminEndpointResult> ReviewAsync(
        string sessionToken,
        string registrationId,
        JsonObject body,
        CancellationToken cancellationToken);
    Task<AdminEndpointResult> UpdatePaymentAsync(
        string sessionToken,
        string registrationId,
        JsonObject body,
        CancellationToken cancellationToken);
}
