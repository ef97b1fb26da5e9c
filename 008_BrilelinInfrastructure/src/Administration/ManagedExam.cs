/*
 * Immutable records describe an exam with its registration, exam and admit-download windows, pass
 * settings, status, archive fields and its subjects. Record equality compares Subjects by list
 * reference, not by the subjects it contains.
 */
using System.Collections.Generic;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// 考試與科目的內部資料結構
/// </summary>
internal sealed record ManagedExam(
    string Id,
    string Code,
    string Name,
    string Description,
    string RegistrationStart,
    string RegistrationEnd,
    string ExamStart,
    string ExamEnd,
    string AdmitDownloadStart,
    string AdmitDownloadEnd,
    string Location,
    string PassPolicy,
    double PassValue,
    string Status,
    string? ArchivedAt,
    string? ArchivedBy,
    string CreatedAt,
    IReadOnlyList<ManagedSubject> Subjects
);

/// <summary>
/// One subject of an exam, with its date and times as strings, its fee, full score, pass rule and
/// value, an optional pass score and an integer Order.
/// </summary>
internal sealed record ManagedSubject(
    string Id,
    string Name,
    string Date,
    string Start,
    string End,
    double Fee,
    double FullScore,
    string PassRule,
    double PassValue,
    double? PassScore,
    int Order
);
