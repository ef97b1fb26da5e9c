/*
 * Declares the admin arrangement contract: a read, a preview and an apply that share the same
 * examId-plus-body parameters, a parameterless RetiredSingleAsync, and a document export.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Brilelin.Application.Authentication;

namespace Brilelin.Application.Administration;

public interface IAdminArrangementService
{
    Task<AdminEndpointResult> GetAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminEndpointResult> PreviewAsync(string sessionToken, string examId, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> ApplyAsync(string sessionToken, string examId, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> RetiredSingleAsync(string sessionToken, CancellationToken cancellationToken);
    /// <summary>
    /// The export chooses its output by a type string and receives the chosen rows as a read-only
    /// set of id strings.
    /// </summary>
    Task<AdminDocumentResult> ExportAsync(
        string sessionToken,
        string type,
        string examId,
        IReadOnlySet<string> selectedIds,
        CancellationToken cancellationToken);
}
