/*
 * Holds the outcome of resolving an admin, either an authenticated user or an endpoint error
 * result.
 */
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminResultService : IAdminResultService
{
    private sealed record ResolvedAdmin(
        AuthenticationUser? User,
        AdminEndpointResult? Error)
    {
        /// <summary>
        /// Builds the failure case, where the user is absent and only the error is carried.
        /// </summary>
        public static ResolvedAdmin Failed(AdminEndpointResult error)
        {
            return new ResolvedAdmin(null, error);
        }
    }
}
