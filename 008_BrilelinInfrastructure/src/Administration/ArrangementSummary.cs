/*
 * Carries the counts and the same-school rate that summarise one arrangement.
 */
namespace Brilelin.Infrastructure.Administration;

internal sealed record ArrangementSummary(int CandidateCount, int CenterCount, int SubjectAssignmentCount, int SubjectCombinationCount, int SameSchoolCenterCount, double SameSchoolCenterRate, int ReservedSpareRooms);
