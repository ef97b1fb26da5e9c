/*
 * Declares admin configuration for two resources: number rules, read as a whole and saved from a
 * body alone, and workflows, read as a whole and saved per businessType string with a body.
 */
using System.Text.Json.Nodes;
using Brilelin.Application.Authentication;

namespace Brilelin.Application.Administration;

public interface IAdminConfigurationService
{
    Task<AdminEndpointResult> GetNumberRulesAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminEndpointResult> SaveNumberRuleAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> GetWorkflowsAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminEndpointResult> SaveWorkflowAsync(
        string sessionToken,
        string businessType,
        JsonObject body,
        CancellationToken cancellationToken);
}
