/*
 * Every member takes a sessionToken and returns an AdminEndpointResult. Creation takes only a
 * body, while update is keyed by centerId and review by changeRequestId, so review reaches its
 * target through a change request id, not a center id.
 */
using System.Text.Json.Nodes;
using Brilelin.Application.Authentication;

namespace Brilelin.Application.Administration;

/// <summary>
/// 考点档案管理的 Application 层服务。
/// </summary>
public interface IAdminCenterService
{
    Task<AdminEndpointResult> GetAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminEndpointResult> CreateAsync(
        string sessionToken,
        JsonObject body,
        CancellationToken cancellationToken);
    Task<AdminEndpointResult> UpdateAsync(
        string sessionToken,
        string centerId,
        JsonObject body,
        CancellationToken cancellationToken);
    Task<AdminEndpointResult> ReviewAsync(
        string sessionToken,
        string changeRequestId,
        JsonObject body,
        CancellationToken cancellationToken);
}
