/*
 * Declares the admin read side for context, dashboard, schools, school organization, admins and
 * exams. Each getter takes only a session token and a cancellation token, so any filtering is
 * decided by the implementation, not by the caller.
 */
using System.Text.Json.Nodes;

namespace Brilelin.Application.Administration;

public interface IAdminReadService
{
    Task<AdminEndpointResult> GetContextAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminEndpointResult> GetDashboardAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminEndpointResult> GetSchoolsAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminEndpointResult> GetSchoolOrganizationAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminEndpointResult> GetAdminsAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminEndpointResult> GetExamsAsync(string sessionToken, CancellationToken cancellationToken);
}
