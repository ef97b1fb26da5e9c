/*
 * Immutable records carry arrangement data: a snapshot bundles number rules, stored plans and the
 * organization name, and export rows flatten each assignment into text.
 */
namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// 编排模块的数据模型。
/// </summary>
internal sealed record AdminArrangementSnapshot(
    IReadOnlyList<AdmissionNumberRule> Rules,
    IReadOnlyList<StoredArrangementPlan> Plans,
    string OrganizationName);

/// <summary>
/// Segments and the optional separator make up the admission number; CreatedAt is plain text, not a
/// parsed time.
/// </summary>
internal sealed record AdmissionNumberRule(
    string Id,
    string Code,
    string Name,
    string? Description,
    string? Separator,
    IReadOnlyList<AdmissionNumberSegment> Segments,
    string? Example,
    bool Active,
    string CreatedAt);

/// <summary>
/// All columns are strings, so callers must format dates, times and seats first.
/// </summary>
internal sealed record ArrangementExportRow(
    string SchoolName,
    string ClassName,
    string CandidateNumber,
    string CandidateName,
    string IdNumber,
    string ExamCode,
    string ExamName,
    string CardNumber,
    string CenterCode,
    string CenterName,
    string CenterAddress,
    string SubjectName,
    string SubjectDate,
    string SubjectTime,
    string ExamRoomCode,
    string RoomName,
    string RoomCode,
    string Building,
    string Floor,
    string Seat);
