/*
 * Positional records that hold administration data as plain values: one aggregate record bundles
 * read-only lists of schools, classes, users, exams, workflows and audit logs with a notice count
 * and a self-registration flag.
 */
namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// CenterChanges and AccountBatches share the AdminScopeBusiness type.
/// </summary>
internal sealed record AdminReadSnapshot(
    IReadOnlyList<AdminSchool> Schools,
    IReadOnlyList<AdminClass> Classes,
    IReadOnlyList<AdminUser> Users,
    IReadOnlyList<AdminProfile> Profiles,
    IReadOnlyList<AdminRegistration> Registrations,
    IReadOnlyList<AdminExam> Exams,
    IReadOnlyList<AdminWorkflowInstance> WorkflowInstances,
    IReadOnlyList<AdminScopeBusiness> CenterChanges,
    IReadOnlyList<AdminScopeBusiness> AccountBatches,
    IReadOnlyList<AdminResultScope> Results,
    IReadOnlyList<AdminAuditLog> AuditLogs,
    IReadOnlyList<string> CenterSchoolIds,
    int PublishedNoticeCount,
    bool SelfRegistrationEnabled);

/// <summary>
/// The source and admission flags are independent, so a school can be either, both or neither.
/// </summary>
internal sealed record AdminSchool(string Id, string Name, string Code, string Address, bool IsSourceSchool, bool IsAdmissionSchool, bool Active);

/// <summary>
/// SchoolId links a class to its school by id string, not by an object reference.
/// </summary>
internal sealed record AdminClass(string Id, string SchoolId, string Name, string Grade, bool Active);
