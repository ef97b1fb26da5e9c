/*
 * Immutable record linking user and exam identifiers with two unvalidated status strings.
 */
namespace Brilelin.Infrastructure.Administration;
internal sealed record AdminRegistration(
    string Id,
    string UserId,
    string ExamId,
    string Status,
    string PaymentStatus
);
