/*
 * Declares admin candidate-account operations: archiving accounts described by a JSON body,
 * resetting one profile's password with no body, and reviewing one profile with a JSON body.
 */
using System.Text.Json.Nodes;

namespace Brilelin.Application.Administration;

public interface IAdminCandidateManagementService
{
    Task<AdminEndpointResult> ArchiveAccountsAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> ResetPasswordAsync(string sessionToken, string profileId, CancellationToken cancellationToken);
    Task<AdminEndpointResult> ReviewProfileAsync(
        string sessionToken,
        string profileId,
        JsonObject body,
        CancellationToken cancellationToken);
}
