/*
 * Carries a status code, a JSON body and an optional cookie string that defaults to null.
 */
using System.Text.Json.Nodes;

namespace Brilelin.Application.Authentication;

public sealed record AuthenticationEndpointResult(
    int StatusCode,
    JsonObject Body,
    string? SetCookie = null);
