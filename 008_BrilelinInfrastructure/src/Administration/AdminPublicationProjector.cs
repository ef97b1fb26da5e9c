/*
 * Turns the records of an admin notice snapshot into public-notice view objects, one JsonObject
 * per publishable item. Build runs six record queries that feed five source types: plan,
 * qualification, admission (round lists and final lists), cutoff and reporting. Each view is
 * shaped by View, with exam and school names looked up in the snapshot. Admission rounds come from
 * BuildRounds, which mixes published round notifications with rounds derived from finalized
 * placements. FindSourceRecord maps a view's sourceType and id back to the record it came from,
 * and small readers pull typed values from loosely typed payloads with fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Brilelin.Infrastructure.Administration;

internal static class AdminPublicationProjector
{
    /// <summary>
    /// One admission round to publish. Virtual marks a round built from a setting and its
    /// placements, whose SourceRecordId is then the setting's id rather than a notification's.
    /// </summary>
    private sealed record RoundPublication(
        string SourceRecordId,
        string ExamId,
        int Round,
        string? PublishedAt,
        int RowCount,
        JsonObject Payload,
        bool Virtual);

    /// <summary>
    /// Setting statuses under which BuildRounds may build a round from finalized placements.
    /// </summary>
    private static readonly HashSet<string> AdmissionRoundStatuses = ["reporting", "supplementary", "completed"];

    public static IReadOnlyList<JsonObject> Build(AdminNoticeManagementSnapshot snapshot)
    {
        var records = snapshot.Records;
        // Keeps the first setting per exam and uses it to gate round and cutoff views on its
        // autoPublish flag. An exam with no setting, or a setting whose flag is absent, counts as
        // auto-published.
        var settings = records.Where(item => item.Kind == "setting").GroupBy(item => item.ExamId).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var views = new List<JsonObject>();

        views.AddRange(records.Where(item => item.Kind == "plan" && item.Status == "approved").Select(item => View(item.Id, "plan", "招生计划", $"{ExamName(snapshot, item.ExamId)} · {SchoolName(snapshot, item.SchoolId)}招生计划公示", Text(item.Payload, "reviewedAt") ?? item.UpdatedAt, "审核通过后由系统生成，当前页面仅控制是否在公开通知目录显示。", item.Payload)));

        views.AddRange(records.Where(item => item.Kind == "qualification_publication" && item.Status == "published").Select(item => View(item.Id, "qualification", "指标资格", $"{ExamName(snapshot, item.ExamId)} · {SchoolName(snapshot, item.SchoolId)}指标分配资格公示", Text(item.Payload, "publishedAt") ?? item.UpdatedAt, "资格确认完成后由系统生成，内容随资格确认结果更新。", item.Payload)));

        var rounds = BuildRounds(records);
        views.AddRange(rounds.Where(item => !settings.TryGetValue(item.ExamId, out var setting) || Boolean(setting.Payload, "autoPublish", true)).Select(item => View(item.SourceRecordId, "admission", "录取名单", $"{ExamName(snapshot, item.ExamId)}第 {item.Round} 轮录取名单公示", item.PublishedAt, $"第 {item.Round} 轮录取通知书签发后由系统自动生成，共 {item.RowCount} 人。", item.Payload)));

        // A completed setting that already produced a virtual round is skipped below, so the same
        // setting id does not appear as two admission views.
        var virtualSourceIds = rounds.Where(item => item.Virtual).Select(item => item.SourceRecordId).ToHashSet(StringComparer.Ordinal);
        views.AddRange(records.Where(item => item.Kind == "setting" && item.Status == "completed" && Boolean(item.Payload, "autoPublish", true) && !virtualSourceIds.Contains(item.Id)).Select(item => View(item.Id, "admission", "录取名单", $"{ExamName(snapshot, item.ExamId)}最终录取名单", Text(item.Payload, "completedAt") ?? item.UpdatedAt, "录取结束后由系统生成，内容取自最终录取结果。", item.Payload)));

        // The same per-exam autoPublish gate as for rounds applies to published cutoff notices.
        views.AddRange(records.Where(item => item.Kind == "cutoff_publication" && item.Status == "published" && (!settings.TryGetValue(item.ExamId, out var setting) || Boolean(setting.Payload, "autoPublish", true))).Select(item => View(item.Id, "cutoff", "录取分数线", $"{ExamName(snapshot, item.ExamId)}录取分数线", Text(item.Payload, "publishedAt") ?? item.UpdatedAt, "录取结束后由系统生成，内容取自各招生类别最低录取分数。", item.Payload)));

        // Only exam-wide notifications (UserId null) that are approved and of reporting type
        // become reporting views.
        views.AddRange(records.Where(item => item.Kind == "notification" && item.UserId is null && item.Status == "approved" && Text(item.Payload, "type") == "admission_reporting")
            .Select(item => ReportingView(snapshot, item)));

        // Sorts newest first. A missing or unparsable publishedAt becomes DateTimeOffset.MinValue
        // and sorts to the end.
        return views.OrderByDescending(item => ParseDate(item["publishedAt"]?.GetValue<string>())).ToArray();
    }

    private static IReadOnlyList<RoundPublication> BuildRounds(IReadOnlyList<AdminPublicationRecord> records)
    {
        // A missing or sub-1 round is read as 1. The row count is the length of the payload's rows
        // array, or zero when that array is absent.
        var rounds = records
            .Where(item => item.Kind == "notification" && item.UserId is null && item.Status == "published" && Text(item.Payload, "type") == "admission_round_publication")
            .Select(item => new RoundPublication(item.Id, item.ExamId, Math.Max(1, (int)Number(item.Payload, "round", 1)), Text(item.Payload, "publishedAt") ?? item.UpdatedAt, Array(item.Payload, "rows").Count, item.Payload, false))
            .ToList();
        // Keys of the form examId:round mark rounds already covered by a real notification.
        var existing = rounds.Select(item => $"{item.ExamId}:{item.Round}").ToHashSet(StringComparer.Ordinal);

        foreach (var setting in records.Where(item => item.Kind == "setting" && AdmissionRoundStatuses.Contains(item.Status)))
        {
            var maxRound = records
                .Where(item => item.Kind == "placement" && item.ExamId == setting.ExamId && item.Status is "final" or "forfeited")
                .Select(item => Math.Max(1, (int)Number(item.Payload, "finalizedRound", 1)))
                .ToArray();
            // Example: final or forfeited placements of an exam with finalizedRound 1, 2, 2 give
            // round 2 and rowCount 2. If a notification already covers that exam's round 2, no
            // virtual round is added. With no such placements, round stays 0 and the setting is
            // skipped.
            var round = maxRound.Length == 0 ? 0 : maxRound.Max();
            if (round == 0 || existing.Contains($"{setting.ExamId}:{round}")) continue;
            var rowCount = records.Count(item => item.Kind == "placement" && item.ExamId == setting.ExamId && item.Status is "final" or "forfeited" && Math.Max(1, (int)Number(item.Payload, "finalizedRound", 1)) == round);
            // The virtual payload carries only publicVisible copied from the setting, so View
            // takes the round's visibility from the setting.
            rounds.Add(new RoundPublication(setting.Id, setting.ExamId, round, Text(setting.Payload, "roundPublishedAt") ?? setting.UpdatedAt, rowCount, new JsonObject { ["publicVisible"] = Boolean(setting.Payload, "publicVisible", true) }, true));
        }

        return rounds;
    }

    private static JsonObject ReportingView(AdminNoticeManagementSnapshot snapshot, AdminPublicationRecord item)
    {
        // Missing statistics yield an empty object, so each figure in the summary prints as 0.
        var statistics = item.Payload["statistics"] as JsonObject ?? new JsonObject();
        // Only supplementDecision equal to "supplement" selects the title variant with the
        // supplementary explanation.
        var supplement = Text(item.Payload, "supplementDecision") == "supplement";
        var exam = ExamName(snapshot, item.ExamId);
        var school = SchoolName(snapshot, item.SchoolId);
        var summary = $"计划 {Format(Number(statistics, "totalQuota"))} 人，已报到 {Format(Number(statistics, "reportedCount"))} 人，完成率 {Format(Number(statistics, "reportingRate"))}%。";
        return View(item.Id, "reporting", "考生报到", supplement ? $"{exam} · {school}考生报到情况及补录说明" : $"{exam} · {school}考生报到情况公示", Text(item.Payload, "approvedAt") ?? item.UpdatedAt, summary, item.Payload);
    }

    private static JsonObject View(string id, string sourceType, string category, string title, string? publishedAt, string summary, JsonObject payload)
    {
        // One flag drives publicVisible, visible and status together. It defaults to visible when
        // absent or not a JSON boolean.
        var visible = Boolean(payload, "publicVisible", true);
        return new JsonObject { ["id"] = id, ["sourceType"] = sourceType, ["category"] = category, ["title"] = title, ["summary"] = summary, ["author"] = "系统自动发布", ["publishedAt"] = publishedAt, ["publicVisible"] = visible, ["visible"] = visible, ["status"] = visible ? "visible" : "hidden" };
    }

    /// <summary>
    /// Returns the first record whose id matches and whose Kind fits the source type. Status is not
    /// checked, and an unknown source type always yields null. For admission, either a setting or a
    /// round-publication notification matches.
    /// </summary>
    public static AdminPublicationRecord? FindSourceRecord(IEnumerable<AdminPublicationRecord> records, string sourceType, string publicationId)
        => records.FirstOrDefault(item => item.Id == publicationId && sourceType switch
        {
            "plan" => item.Kind == "plan",
            "qualification" => item.Kind == "qualification_publication",
            "admission" => item.Kind == "setting" || item.Kind == "notification" && Text(item.Payload, "type") == "admission_round_publication",
            "cutoff" => item.Kind == "cutoff_publication",
            "reporting" => item.Kind == "notification" && Text(item.Payload, "type") == "admission_reporting",
            _ => false,
        });

    private static string ExamName(AdminNoticeManagementSnapshot snapshot, string examId) => snapshot.ExamNames.GetValueOrDefault(examId) ?? "未知考试";
    private static string SchoolName(AdminNoticeManagementSnapshot snapshot, string? schoolId) => schoolId is null ? "未知学校" : snapshot.SchoolNames.GetValueOrDefault(schoolId) ?? "未知学校";

    /// <summary>
    /// Returns only JSON string values. Numbers, booleans, objects and missing keys give null.
    /// </summary>
    private static string? Text(JsonObject payload, string name) => payload[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    /// <summary>
    /// Only a real JSON boolean counts; a string such as "false" returns the fallback.
    /// </summary>
    private static bool Boolean(JsonObject payload, string name, bool fallback) => payload[name] is JsonValue value && value.TryGetValue<bool>(out var result) ? result : fallback;
    /// <summary>
    /// Tries double, int, long and decimal in turn, then a string parsed with invariant culture, so
    /// "12.5" reads as 12.5. Anything else, including a missing key, returns the fallback.
    /// </summary>
    private static double Number(JsonObject payload, string name, double fallback = 0)
    {
        if (payload[name] is not JsonValue value) return fallback;
        if (value.TryGetValue<double>(out var number)) return number;
        if (value.TryGetValue<int>(out var integer)) return integer;
        if (value.TryGetValue<long>(out var longNumber)) return longNumber;
        if (value.TryGetValue<decimal>(out var decimalNumber)) return (double)decimalNumber;
        return value.TryGetValue<string>(out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : fallback;
    }
    private static JsonArray Array(JsonObject payload, string name) => payload[name] as JsonArray ?? new JsonArray();
    /// <summary>
    /// Uses invariant formatting with no trailing zeros: 87.5 prints as 87.5 and 100.0 as 100.
    /// </summary>
    private static string Format(double number) => number.ToString("0.################", CultureInfo.InvariantCulture);
    /// <summary>
    /// Text without an offset is taken as UTC. Null or unparsable text yields MinValue.
    /// </summary>
    private static DateTimeOffset ParseDate(string? value) => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) ? date : DateTimeOffset.MinValue;
}
