using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Brilelin.Domain.Administration;
using Brilelin.Domain.Authentication;
using Brilelin.Domain.Exams;
using Brilelin.Domain.Payments;
using Brilelin.Domain.Security;

namespace Brilelin.Application.Administration;

/// <summary>
/// Administrator actions on one registration: reviewing it and updating its payment.
/// </summary>
public interface IAdminRegistrationManagementService
{
    Task<AdminEndpointResult> ReviewAsync(
        string sessionToken,
        string registrationId,
        JsonObject body,
        CancellationToken cancellationToken);
    /// <summary>
    /// Payment changes are keyed by registration id, not by a payment id.
    /// </summary>
    Task<AdminEndpointResult> UpdatePaymentAsync(
        string sessionToken,
        string registrationId,
        JsonObject body,
        CancellationToken cancellationToken);
}
