/*
 * Holds a school's id, code and name as stored data.
 */
namespace Brilelin.Infrastructure.Candidate;
internal sealed record CandidateAdmissionSchool(string Id, string Code, string Name);
