/*
 * Carries one exam's schedule, pass settings, status and subjects as an immutable record compared
 * by value.
 */
using System.Collections.Generic;

namespace Brilelin.Infrastructure.Candidate;

/// <summary>
/// Schedule and archive times are kept as unparsed strings.
/// </summary>
internal sealed record CandidateExam(
    string Id, string Code, string Name, string Description,
    string RegistrationStart, string RegistrationEnd,
    string ExamStart, string ExamEnd,
    string AdmitDownloadStart, string AdmitDownloadEnd,
    string Location, string PassPolicy, double PassValue,
    string Status, string ArchivedAt, string ArchivedBy, string CreatedAt,
    IReadOnlyList<CandidateSubject> Subjects);
