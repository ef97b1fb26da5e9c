/*
 * Immutable records for a candidate's exam registration: payment and review state, an admit card
 * with per-subject seating, school and class selection, and audit entries.
 */
using System.Collections.Generic;

namespace Brilelin.Infrastructure.Candidate;

/// <summary>
/// Timestamps such as PaidAt, CreatedAt and ReviewedAt are kept as strings, not parsed dates.
/// </summary>
internal sealed record CandidateRegistration(
    string Id,
    string UserId,
    string ExamId,
    IReadOnlyList<string> SubjectIds,
    string Status,
    string PaymentStatus,
    string PaidAt,
    string PaidBy,
    string CreatedAt,
    string ReviewedAt,
    string ReviewNote,
    string RegistrationNumber,
    string NumberRuleId,
    double FeatureScore,
    CandidateAdmitCard AdmitCard);

internal sealed record CandidateAdmitCard(
    string PlanId,
    string Number,
    string CenterId,
    string TestCenter,
    string CenterCode,
    string CenterAddress,
    string Room,
    string Seat,
    IReadOnlyList<CandidateAdmitAssignment> Assignments,
    string GeneratedAt);

/// <summary>
/// Each entry ties a SubjectId to its own room and seat, alongside the card-level Room and Seat.
/// </summary>
internal sealed record CandidateAdmitAssignment(
    string SubjectId,
    string RoomId,
    string RoomName,
    string RoomCode,
    string ExamRoomCode,
    string Building,
    string Floor,
    string Seat,
    string SubjectSignature);

internal sealed record SchoolClassSelection(string SchoolId, string SchoolName, string ClassId, string ClassName);
/// <summary>
/// ActorId and Detail are nullable, so an entry may lack either.
/// </summary>
internal sealed record CandidateAuditLog(string Id, string? ActorId, string Action, string? Detail, string CreatedAt);
