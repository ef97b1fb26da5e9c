/*
 * Declares admin workflow handling: a read of workflow data, plus transfer and supervise actions
 * on one instance, both keyed by instanceId with a JSON body.
 */
using System.Text.Json.Nodes;
using Brilelin.Application.Authentication;

namespace Brilelin.Application.Administration;

public interface IAdminWorkflowService
{
    Task<AdminEndpointResult> GetAsync(string sessionToken, CancellationToken cancellationToken);

    Task<AdminEndpointResult> TransferAsync(
        string sessionToken,
        string instanceId,
        JsonObject body,
        CancellationToken cancellationToken);

    Task<AdminEndpointResult> SuperviseAsync(
        string sessionToken,
        string instanceId,
        JsonObject body,
        CancellationToken cancellationToken);
}
