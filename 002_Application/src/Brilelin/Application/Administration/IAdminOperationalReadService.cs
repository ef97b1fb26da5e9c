/*
 * Declares three admin getters, for candidates, registrations and payments, each taking only a
 * session token and a cancellation token.
 */
using System.Text.Json.Nodes;

namespace Brilelin.Application.Administration;

public interface IAdminOperationalReadService
{
    Task<AdminEndpointResult> GetCandidatesAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminEndpointResult> GetRegistrationsAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminEndpointResult> GetPaymentsAsync(string sessionToken, CancellationToken cancellationToken);
}
