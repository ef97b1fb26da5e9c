/*
 * Declares spreadsheet transfer for admin resources named by a resource string. Export returns an
 * AdminDocumentResult and can be asked for a template, while import takes raw file bytes and
 * returns an AdminEndpointResult.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Brilelin.Application.Authentication;

namespace Brilelin.Application.Administration;

public interface IAdminExcelService
{
    Task<AdminDocumentResult> ExportAsync(
        string sessionToken,
        string resource,
        bool template,
        string examId,
        string batchId,
        IReadOnlySet<string> selectedIds,
        CancellationToken cancellationToken);

    Task<AdminEndpointResult> ImportAsync(
        string sessionToken,
        string resource,
        byte[] content,
        CancellationToken cancellationToken);
}
