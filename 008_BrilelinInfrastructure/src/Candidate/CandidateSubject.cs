/*
 * Holds one subject's schedule, fee and scoring as a value record.
 */
namespace Brilelin.Infrastructure.Candidate;

internal sealed record CandidateSubject(
    string Id, string Name, string Date, string Start, string End,
    double Fee, double FullScore, string PassRule, double PassValue, double? PassScore, int Order);
