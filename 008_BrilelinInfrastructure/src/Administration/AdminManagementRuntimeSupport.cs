/*
 * Defines two internal records: one publication row and one notice-management snapshot that
 * bundles notices and publication records with string-keyed exam and school name maps.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Timestamps are kept as plain strings, and Payload holds a mutable JSON object.
/// </summary>
internal sealed record AdminPublicationRecord(
    string Id,
    string Kind,
    string ExamId,
    string UserId,
    string SchoolId,
    string Status,
    JsonObject Payload,
    string CreatedAt,
    string UpdatedAt);

internal sealed record AdminNoticeManagementSnapshot(
    IReadOnlyList<AdminNotice> Notices,
    IReadOnlyList<AdminPublicationRecord> Records,
    IReadOnlyDictionary<string, string> ExamNames,
    IReadOnlyDictionary<string, string> SchoolNames);
