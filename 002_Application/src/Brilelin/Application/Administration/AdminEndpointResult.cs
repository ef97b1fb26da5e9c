/*
 * Two immutable records pair a status code with either a JSON body or raw bytes and their content
 * type.
 */
using System.Text.Json.Nodes;

namespace Brilelin.Application.Administration;

public sealed record AdminEndpointResult(
    int StatusCode,
    JsonObject Body);

/// <summary>
/// FileName may be null, and Error is null unless it is passed.
/// </summary>
public sealed record AdminDocumentResult(
    int StatusCode,
    byte[] Content,
    string ContentType,
    string? FileName,
    JsonObject? Error = null);
