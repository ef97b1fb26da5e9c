/*
 * Small row records for scoped business ids, result registrations and audit log entries.
 */
namespace Brilelin.Infrastructure.Administration;

internal sealed record AdminScopeBusiness(string Id, string SchoolId);
internal sealed record AdminResultScope(string Id, string RegistrationId);
internal sealed record AdminAuditLog(string Id, string? ActorId, string Action, string Detail, string CreatedAt);
