/*
 * Imports score rows from the request body for an admin session and persists them all at once, or
 * none if any row fails. Each row is resolved against the operational snapshot (user, exam,
 * approved registration, subject) and validated in a fixed order. The first invalid row stops the
 * import with a 400 that cites its source row. Valid rows become new or updated results and are
 * placed into the in-memory result list. After the loop, statistics are recalculated for each
 * affected exam and saved with the writes in one repository call. The results cache is then
 * invalidated.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminResultService : IAdminResultService
{
    public async Task<AdminEndpointResult> ImportAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken)
    {
        ResolvedAdmin resolved = await ResolveAsync(sessionToken, true, cancellationToken);
        if (resolved.Error is not null)
            return resolved.Error;

        AdminOperationalSnapshot operational = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        List<AdminWorkflowResult> allResults = (await resultSnapshotLoader.LoadAsync(cancellationToken)).ToList();
        JsonArray rows = body["rows"] as JsonArray ?? [];
        List<PreparedImport> prepared = [];
        HashSet<string> identities = new(StringComparer.Ordinal);

        for (int index = 0; index < rows.Count; index++)
        {
            JsonObject row = rows[index] as JsonObject ?? [];
            // When neither "__row" nor "sourceRow" is given, index + 3 is the fallback, so the
            // first row reports as 3.
            int sourceRow = Integer(row["__row"] ?? row["sourceRow"], index + 3);
            string candidateNumber = Clean(Text(row["candidateNumber"]), 120);
            string examCode = Clean(Text(row["examCode"]), 60);
            string subjectName = Clean(Text(row["subjectName"]), 50);
            OperationalUser? account = operational.Users.FirstOrDefault(item => item.CandidateNumber == candidateNumber);
            OperationalExam? exam = operational.Exams.FirstOrDefault(item => Text(item.Data["code"]).Equals(examCode, StringComparison.OrdinalIgnoreCase));
            OperationalRegistration? registration = operational.Registrations.FirstOrDefault(item => item.UserId == account?.Id && item.ExamId == exam?.Id && item.Status == "approved");
            JsonObject? subject = exam?.Subjects.FirstOrDefault(item => Text(item["name"]).Equals(subjectName, StringComparison.OrdinalIgnoreCase));
            string? error = null;

            // The chain stops at the first failing check, and each check assumes the ones before
            // it passed, so only one reason is reported per row.
            if (candidateNumber.Length == 0) error = "报名号不能为空";
            else if (account is null) error = "报名号不存在";
            else if (examCode.Length == 0) error = "考试代码不能为空";
            else if (exam is null) error = "考试代码不存在";
            else if (exam.Data["archivedAt"] is not null) error = "该考试已归档，成绩已永久锁定";
            else if (subjectName.Length == 0) error = "科目不能为空";
            else if (subject is null) error = "该考试中不存在此科目";
            else if (registration is null) error = "该考生没有已通过的本场考试报名";
            else if (!SubjectIds(registration).Contains(Text(subject["id"]))) error = "该考生未报考此科目";

            // An empty score becomes NaN; IsValidScore then decides whether it is accepted against
            // the subject's full score.
            double score = Text(row["score"]).Length == 0 ? double.NaN : Number(row["score"]);
            if (error is null && !AdminResultStatistics.IsValidScore(score, Number(subject?["fullScore"])))
                error = $"成绩须在 0—{AdminResultStatistics.Format(Number(subject?["fullScore"]))} 之间，且只能填写整数或 .5";

            string publishedText = Text(row["published"]);
            // A JSON boolean is used directly; otherwise only the listed text values are
            // recognised, and any other text resolves to false here.
            bool published = row["published"] is JsonValue publishedValue && publishedValue.TryGetValue<bool>(out bool flag)
                ? flag
                : publishedText switch
                {
                    "" or "不发布" => false,
                    "发布" => true,
                    _ => false
                };
            if (!(row["published"] is JsonValue publishedCheck && publishedCheck.TryGetValue<bool>(out _)) && publishedText is not ("" or "不发布" or "发布")) error = "发布状态只能是“发布”或“不发布”";

            // Once registration and subject resolve, identity uses their ids, so rows naming the
            // same pair with differently cased codes still count as duplicates.
            string identity = registration is null || subject is null
                ? $"{candidateNumber}|{examCode}|{subjectName}"
                : $"{registration.Id}|{Text(subject["id"])}";
            if (!identities.Add(identity) && error is null) error = "同一考生、考试和科目在文件中重复";
            // Returning here discards all prepared rows, because nothing is saved until after the
            // loop.
            if (error is not null)
                return Error(400, $"第 {sourceRow} 行：{error}；请返回预览修正后重试");

            // Matching an existing result by registration and subject lets the import reuse its id
            // and update it instead of creating a duplicate.
            AdminWorkflowResult? existing = allResults.FirstOrDefault(item => item.RegistrationId == registration!.Id && item.SubjectId == Text(subject!["id"]));
            string at = NowIso();
            // A published result keeps its earlier PublishedAt, or takes the current time if it
            // had none; an unpublished result gets null.
            AdminWorkflowResult result = new(existing?.Id ?? Uid("result"), registration!.Id, Text(subject!["id"]), score, published ? "" : "待发布", published, at, published ? existing?.PublishedAt ?? at : null);
            // The in-memory list is updated so the statistics below include the imported scores.
            Replace(allResults, result);
            prepared.Add(new(registration, exam!, subject, existing, result, candidateNumber));
        }

        // Statistics run once per distinct exam touched by the import, over the whole updated
        // result list.
        AdminResultCalculation[] calculations = prepared
            .Select(item => item.Exam)
            .DistinctBy(item => item.Id)
            .Select(exam => AdminResultStatistics.Calculate(exam, operational.Registrations, allResults, NowIso()))
            .ToArray();
        // ToDictionary throws if two metrics share a ResultId, so each result must appear in only
        // one calculation.
        Dictionary<string, AdminResultMetric> metricByResultId = calculations
            .SelectMany(item => item.Metrics)
            .ToDictionary(item => item.ResultId, StringComparer.Ordinal);
        // Each write marks a creation when no existing result was found and carries an audit entry
        // naming candidate, subject and score.
        ResultWrite[] writes = prepared.Select(item => new ResultWrite(ApplyMetric(item.Result, metricByResultId[item.Result.Id]), item.Existing is null, Audit(resolved.User!, "导入成绩", $"{item.CandidateNumber} · {Text(item.Subject["name"])} · {AdminResultStatistics.Format(item.Result.Score)}"))).ToArray();
        await repository.SaveManyAsync(writes, calculations, cancellationToken);

        await cache.InvalidateAsync("results");
        // invalid is always 0 because any invalid row has already returned an error.
        int created = prepared.Count(item => item.Existing is null);
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["count"] = writes.Length,
            ["summary"] = new JsonObject { ["total"] = writes.Length, ["valid"] = writes.Length, ["invalid"] = 0, ["create"] = created, ["update"] = writes.Length - created, ["publish"] = prepared.Count(item => item.Result.Published) }
        });
    }
}
