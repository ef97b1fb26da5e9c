/*
 * Immutable records that gather users, profiles, exams and registrations into one snapshot, with
 * typed key fields beside JsonObject payloads. Profiles and registrations refer to users, and
 * registrations refer to exams, through string identifiers.
 */
using System.Text.Json.Nodes;


namespace Brilelin.Infrastructure.Administration;

internal sealed record AdminOperationalSnapshot(
    IReadOnlyList<OperationalUser> Users,
    IReadOnlyList<OperationalProfile> Profiles,
    IReadOnlyList<OperationalExam> Exams,
    IReadOnlyList<OperationalRegistration> Registrations);

/// <summary>
/// ArchivedAt and ArchivedBy are the only nullable fields of a user.
/// </summary>
internal sealed record OperationalUser(
    string Id,
    string Username,
    string CandidateNumber,
    bool MustChangePassword,
    string? ArchivedAt,
    string? ArchivedBy,
    string DisplayName);

internal sealed record OperationalProfile(
    string Id,
    string UserId,
    string SchoolId,
    string ClassId,
    JsonObject Data);

internal sealed record OperationalExam(
    string Id,
    JsonObject Data,
    IReadOnlyList<JsonObject> Subjects);

/// <summary>
/// CreatedAt is a plain string rather than a parsed time, so code that orders or compares
/// registrations must parse it first.
/// </summary>
internal sealed record OperationalRegistration(
    string Id,
    string UserId,
    string ExamId,
    string Status,
    string PaymentStatus,
    string? PaidBy,
    string CreatedAt,
    JsonObject Data);
