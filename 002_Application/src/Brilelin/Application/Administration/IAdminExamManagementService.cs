/*
 * Declares admin exam writes: create from a JSON body, update by examId with a body, and archive
 * by examId alone. Each returns an AdminEndpointResult.
 */
using System.Text.Json.Nodes;

namespace Brilelin.Application.Administration;

public interface IAdminExamManagementService
{
    Task<AdminEndpointResult> CreateAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> UpdateAsync(
        string sessionToken,
        string examId,
        JsonObject body,
        CancellationToken cancellationToken);
    Task<AdminEndpointResult> ArchiveAsync(string sessionToken, string examId, CancellationToken cancellationToken);
}
