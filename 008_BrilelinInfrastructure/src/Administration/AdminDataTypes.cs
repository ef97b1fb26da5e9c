namespace Brilelin.Infrastructure.Administration;

/// <summary>后台-考试列表行。</summary>
internal sealed record AdminExam(
    string Id,
    string Code,
    string Name,
    string? Description,
    string? RegistrationStart,
    string? RegistrationEnd,
    string? ExamStart,
    string? ExamEnd,
    string? AdmitDownloadStart,
    string? AdmitDownloadEnd,
    string? Location,
    string? PassPolicy,
    double PassValue,
    string Status,
    string? ArchivedAt,
    string? ArchivedBy,
    string CreatedAt,
    IReadOnlyList<AdminSubject> Subjects);

/// <summary>后台-考试场次。</summary>
internal sealed record AdminSubject(
    string Id,
    string Name,
    string? Date,
    string? Start,
    string? End,
    double Fee,
    double FullScore,
    string PassRule,
    double PassValue,
    double? PassScore,
    int Order);

/// <summary>后台-流程实例。</summary>
internal sealed record AdminWorkflowInstance(
    string Id,
    string BusinessType,
    string BusinessId,
    string Status,
    string? AssigneeId);
