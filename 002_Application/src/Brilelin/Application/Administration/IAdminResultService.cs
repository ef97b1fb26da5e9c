/*
 * Declares the admin result contract: examId-scoped reads, single, bulk and imported saves from
 * JSON, feature saves, appeal review, a cache refresh and a document export. Every member takes a
 * sessionToken, and only the export returns an AdminDocumentResult.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Brilelin.Application.Authentication;

namespace Brilelin.Application.Administration;

public interface IAdminResultService
{
    Task<AdminEndpointResult> GetSummaryAsync(
        string sessionToken,
        string examId,
        CancellationToken cancellationToken);
    /// <summary>
    /// Paged listing in which page and pageSize are plain ints and query and status plain strings,
    /// so checks such as a zero or negative page size are left to the implementation.
    /// </summary>
    Task<AdminEndpointResult> GetAsync(
        string sessionToken,
        string examId,
        int page,
        int pageSize,
        string query,
        string status,
        CancellationToken cancellationToken);

    /// <summary>
    /// Adds a subjectId and a featureMode flag to the same paging and filter parameters that
    /// GetAsync takes.
    /// </summary>
    Task<AdminEndpointResult> GetRosterAsync(
        string sessionToken,
        string examId,
        string subjectId,
        bool featureMode,
        int page,
        int pageSize,
        string query,
        string status,
        CancellationToken cancellationToken);

    Task<AdminEndpointResult> SaveAsync(
        string sessionToken,
        JsonObject body,
        CancellationToken cancellationToken);

    Task<AdminEndpointResult> SaveBulkAsync(
        string sessionToken,
        JsonObject body,
        CancellationToken cancellationToken);

    Task<AdminEndpointResult> ImportAsync(
        string sessionToken,
        JsonObject body,
        CancellationToken cancellationToken);

    /// <summary>
    /// The only member taking a JsonArray of rows instead of a JsonObject body, whereas ImportAsync
    /// above takes a JsonObject.
    /// </summary>
    Task<AdminEndpointResult> PreviewImportAsync(
        string sessionToken,
        JsonArray rows,
        CancellationToken cancellationToken);

    Task<AdminEndpointResult> SaveFeatureBulkAsync(
        string sessionToken,
        JsonObject body,
        CancellationToken cancellationToken);

    Task<AdminEndpointResult> SaveFeatureAsync(
        string sessionToken,
        string registrationId,
        JsonObject body,
        CancellationToken cancellationToken);

    Task<AdminEndpointResult> ReviewAppealAsync(
        string sessionToken,
        string resultId,
        JsonObject body,
        CancellationToken cancellationToken);

    Task<AdminEndpointResult> RefreshCacheAsync(
        string sessionToken,
        CancellationToken cancellationToken);

    /// <summary>
    /// Receives the chosen rows as a read-only set of id strings alongside examId.
    /// </summary>
    Task<AdminDocumentResult> ExportAsync(
        string sessionToken,
        string examId,
        IReadOnlySet<string> selectedIds,
        CancellationToken cancellationToken);
}
