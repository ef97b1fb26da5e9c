using System.Data.Common;
using System.Text.Json.Nodes;

namespace Brilelin.Infrastructure.Candidate;

/// <summary>准考证记录与学校的只读事实集合。</summary>
internal sealed record CandidateAdmissionSnapshot(
    IReadOnlyList<CandidateAdmissionRecord> Records,
    IReadOnlyDictionary<string, CandidateAdmissionSchool> Schools);
