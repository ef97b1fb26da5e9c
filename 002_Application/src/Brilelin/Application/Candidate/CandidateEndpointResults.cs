/*
 * Immutable records pairing a status code with either a JSON body or document content.
 */
using System.Text.Json.Nodes;

namespace Brilelin.Application.Candidate;

public sealed record CandidateEndpointResult(int StatusCode, JsonObject Body);

/// <summary>
/// Content and Error are both nullable, and nothing here enforces which one is set.
/// </summary>
public sealed record CandidateDocumentResult(
    int StatusCode,
    string? Content,
    string FileName,
    JsonObject? Error);
