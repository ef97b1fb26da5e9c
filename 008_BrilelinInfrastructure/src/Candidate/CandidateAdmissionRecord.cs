using System.Text.Json.Nodes;

namespace Brilelin.Infrastructure.Candidate;

/// <summary>准考证记录在持久化边界的形状；只包含读写权威事实所需字段。</summary>
internal sealed record CandidateAdmissionRecord(
    string Id,
    string Kind,
    string ExamId,
    string UserId,
    string SchoolId,
    string Status,
    JsonObject Payload,
    string CreatedAt,
    string UpdatedAt);
