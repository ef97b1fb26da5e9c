/*
 * Holds immutable data for exam seating: one record places a registration's subject in a center,
 * room and seat, another bundles a finished build with its rule, seed, warnings, summary and
 * cards, and an exception carries a status code.
 */
using Brilelin.Application;

namespace Brilelin.Infrastructure.Administration;

internal sealed record ArrangementAssignment(
    string RegistrationId,
    string SubjectId,
    string CenterId,
    string CenterName,
    string RoomId,
    string RoomName,
    string RoomCode,
    string Building,
    string Floor,
    string ExamRoomCode,
    string Seat,
    string SubjectSignature);

internal sealed record ArrangementBuildResult(
    OperationalExam Exam,
    AdmissionNumberRule Rule,
    string MixingScope,
    string Seed,
    IReadOnlyList<string> Warnings,
    ArrangementSummary Summary,
    IReadOnlyList<ArrangementCard> Cards);

/// <summary>
/// The status code travels with the message and is exposed read-only, so one throw carries both.
/// </summary>
internal sealed class AdminArrangementException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}
