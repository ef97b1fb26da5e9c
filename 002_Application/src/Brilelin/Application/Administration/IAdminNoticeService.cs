/*
 * Every member takes a sessionToken and a CancellationToken and returns an AdminEndpointResult.
 */
using System.Text.Json.Nodes;

namespace Brilelin.Application.Administration;

/// <summary>
/// 公告通知管理的 Application 层服务（新增、编辑、列表与发布可见性变更）。
/// </summary>
public interface IAdminNoticeService
{
    Task<AdminEndpointResult> ListAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminEndpointResult> CreateAsync(
        string sessionToken,
        JsonObject body,
        CancellationToken cancellationToken);
    Task<AdminEndpointResult> UpdateAsync(
        string sessionToken,
        string noticeId,
        JsonObject body,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes a sourceType string beside publicationId, so this one member serves publications of
    /// more than one source type, each identified by its id within that type.
    /// </summary>
    Task<AdminEndpointResult> UpdatePublicationVisibilityAsync(
        string sessionToken,
        string sourceType,
        string publicationId,
        JsonObject body,
        CancellationToken cancellationToken);
}
