/*
 * Declares the admin account-batch contract: one read, one submission from a JSON body, and a
 * review of a single batch by batchId. Each returns an AdminEndpointResult.
 */
using System.Text.Json.Nodes;

namespace Brilelin.Application.Administration;

public interface IAdminAccountBatchService
{
    Task<AdminEndpointResult> GetAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminEndpointResult> SubmitAsync(
        string sessionToken,
        JsonObject body,
        CancellationToken cancellationToken);
    Task<AdminEndpointResult> ReviewAsync(
        string sessionToken,
        string batchId,
        JsonObject body,
        CancellationToken cancellationToken);
}
