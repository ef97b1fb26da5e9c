/*
 * Saves a batch of scores for one subject of one unarchived exam. It resolves the session, loads
 * the operational snapshot and the exam's existing results, then checks each row and merges its
 * new result into the working result list. The first bad row returns a 400, so nothing is written
 * unless every row passes. Statistics are then recalculated over the merged list and applied to
 * each prepared result. The results are saved together with their audit entries, and the results
 * cache is then invalidated.
 */
namespace Brilelin.Infrastructure.Administration;

using System.Text.Json.Nodes;
using Brilelin.Application.Administration;

internal sealed partial class AdminResultService : IAdminResultService
{
    public async Task<AdminEndpointResult> SaveBulkAsync(
        string sessionToken,
        JsonObject body,
        CancellationToken cancellationToken
    ) {
        var resolved = await ResolveAsync(sessionToken, true, cancellationToken);
        if (resolved.Error is not null) {
            return resolved.Error;
        }

        var user = resolved.User;
        var operational = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        // Archived exams are skipped, so an archived exam's id fails the same way as an unknown
        // one.
        var exam = operational.Exams.FirstOrDefault(item => item.Data["archivedAt"] is null && item.Id == AdminJson.Text(body["id"]));
        var subject = exam?.Subjects.FirstOrDefault(item => item["id"]?.GetValue<string>() == AdminJson.Text(body["subject"]));
        if (exam is null || subject is null) {
            return Error(400, "请选择有效且未归档的考试科目");
        }

        // A missing or non-array "rows" value becomes an empty array and is rejected below.
        var submittedRows = body["rows"] as JsonArray ?? [];
        if (submittedRows.Count == 0) {
            return Error(400, "没有需要保存的成绩");
        }

        // The published flag picks an empty status or a pending label. It also picks the audit
        // action text.
        var published = AdminResultService.JsBoolean(body["published"]);
        var existingResults = await resultSnapshotLoader.LoadForExamAsync(exam.Id, cancellationToken);
        var existing = existingResults.ToList();
        var prepared = new List<PreparedResult>();
        var seenRegistrationIds = new HashSet<string>(StringComparer.Ordinal);
        for (var rowIndex = 0; rowIndex < submittedRows.Count; rowIndex += 1) {
            // A non-object row becomes an empty object, so it fails the registration lookup
            // instead of throwing.
            var row = submittedRows[rowIndex] as JsonObject ?? [];
            var registration = operational.Registrations.FirstOrDefault(item => item.Id == AdminJson.Text(row["registrationId"])
                && item.ExamId == exam.Id && item.Status == "approved" && SubjectIds(item).Contains(Text(subject["id"])));
            // The registration must be an approved one of this exam that chose the subject, and
            // one appearing twice in one request is rejected.
            if (registration is null || !seenRegistrationIds.Add(registration.Id)) {
                // The row number is one-based, so the third submitted row is reported as 3.
                return Error(400, $"第 {rowIndex + 1} 条考生成绩无效或重复");
            }

            var score = Number(row["score"]);
            var fullScore = Number(subject["fullScore"]);
            if (!AdminResultStatistics.IsValidScore(score, fullScore)) {
                return Error(400, $"第 {rowIndex + 1} 条：成绩须在 0—{AdminResultStatistics.Format(fullScore)} 之间，且只能填写整数或 .5");
            }

            // A stored result for this registration and subject keeps its id, so the write updates
            // it. Otherwise a new id is made.
            var current = existing.FirstOrDefault(item => item.RegistrationId == registration.Id && item.SubjectId == AdminJson.Text(subject["id"]));
            var now = NowIso();
            // When published, an earlier publish time is kept; if none exists, the time is now.
            // Saving unpublished clears it.
            var next = new AdminWorkflowResult(
                current?.Id ?? Uid("result"),
                registration.Id,
                Text(subject["id"]),
                score,
                published ? "" : "待发布",
                published,
                now,
                published ? current?.PublishedAt ?? now : null);
            // Updating the working list matters, because the statistics below must see every new
            // score.
            AdminResultService.Replace(existing, next);
            prepared.Add(new PreparedResult(registration, current, next));
        }

        var calculation = AdminResultStatistics.Calculate(exam, operational.Registrations, existing, NowIso());
        // A null Existing marks the write as an insert rather than an update.
        var writes = prepared.Select(item => new ResultWrite(ApplyMetric(item.Result, calculation), item.Existing is null, Audit(user!, published ? "批量发布成绩" : "批量保存成绩", $"{Text(exam.Data["name"])} · {Text(subject["name"])} · {AdminResultStatistics.Format(item.Result.Score)}"))).ToArray();
        await repository.SaveManyAsync(writes, [calculation], cancellationToken);
        // Invalidation runs only after the save, so a failed save leaves the cache untouched.
        await cache.InvalidateAsync("results");

        // Invalid is always 0 because any bad row returned early. With 5 rows and 2 new, create is
        // 2 and update is 3.
        return Success(new JsonObject(default(JsonNodeOptions?)) {
            ["ok"] = true,
            ["published"] = published,
            ["count"] = writes.Length,
            ["summary"] = new JsonObject(default(JsonNodeOptions?)) {
                ["total"] = writes.Length,
                ["valid"] = writes.Length,
                ["invalid"] = 0,
                ["create"] = prepared.Count(item => item.Existing is null),
                ["update"] = writes.Length - prepared.Count(item => item.Existing is null),
                ["publish"] = published ? writes.Length : 0,
            },
        });
    }
}
