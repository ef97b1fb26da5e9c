/*
 * Handles admin work on exam results: recording feature scores one at a time or in bulk, clearing
 * the results cache, exporting a results spreadsheet, and building the JSON views of results and
 * registrations. Each public method first calls ResolveAsync and returns its error unchanged when
 * one is set. Feature-score writes and cache refresh pass superOnly: true; export passes false.
 * Reads come from the operational, directory and result snapshot loaders. Writes go through the
 * repository and are followed by invalidating the "results" cache key. RosterItem builds on
 * RegistrationJson and ResultJson, which share the ResultLookups dictionaries for profile, account
 * and class lookups.
 */
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Caching;
using System.Text.Json.Nodes;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminResultService : IAdminResultService
{
    /// <summary>
    /// Every row is validated before anything is written. The first invalid, duplicate or
    /// out-of-range row ends the request with a 1-based row number, so a batch is never saved in
    /// part. The valid entries then go to the repository in a single call.
    /// </summary>
    public async Task<AdminEndpointResult> SaveFeatureBulkAsync(
        string? sessionToken,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var authorized = await ResolveAsync(sessionToken, superOnly: true, cancellationToken);
        if (authorized.Error is not null) return authorized.Error;
        var user = authorized.User!;

        var snapshot = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        // The exam must exist and have no archivedAt value. Otherwise the whole batch is rejected
        // with 400 before any row is looked at.
        var exam = snapshot.Exams.FirstOrDefault(item =>
            item.Id == Clean(Text(body["examId"]), 64) && item.Data["archivedAt"] is null);
        if (exam is null) return Error(400, "请选择有效且未归档的考试");

        // A missing or non-array "rows" value becomes an empty array, so it reaches the 400
        // "nothing to save" error instead of throwing.
        var rows = body["rows"] as JsonArray ?? [];
        if (rows.Count == 0) return Error(400, "没有需要保存的特征分");
        // Tracks registration ids already accepted in this batch, using ordinal comparison. A
        // second row for the same registration fails the whole request, so one registration can't
        // get two writes in one call.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var entries = new List<FeatureScoreWrite>();
        for (var index = 0; index < rows.Count; index++)
        {
            // A row that is not a JSON object becomes an empty object. Its registration lookup
            // then finds nothing, and the row is reported as invalid.
            var row = rows[index] as JsonObject ?? [];
            // The registration must belong to the chosen exam and be approved. A registration from
            // another exam is treated like an unknown id.
            var registration = snapshot.Registrations.FirstOrDefault(item =>
                item.Id == Text(row["registrationId"]) && item.ExamId == exam.Id && item.Status == "approved");
            if (registration is null || !seen.Add(registration.Id)) return Error(400, $"第 {index + 1} 条考生记录无效或重复");
            var featureScore = Number(row["featureScore"]);
            // NaN and infinities are rejected, and the bounds are inclusive. The check runs before
            // rounding, so 1000 passes but 1000.004 fails, even though it would round to 1000.
            if (!double.IsFinite(featureScore) || featureScore is < 0 or > 1000)
                return Error(400, $"第 {index + 1} 条特征分必须在 0—1000 之间");
            // Rounds to two decimals with halves away from zero; for example, 87.125 becomes
            // 87.13. The rounded value is both stored and written into the audit text.
            featureScore = Math.Round(featureScore, 2, MidpointRounding.AwayFromZero);
            var profile = snapshot.Profiles.FirstOrDefault(item => item.UserId == registration.UserId);
            entries.Add(new FeatureScoreWrite(
                registration.Id,
                featureScore,
                Audit(user, "批量登记特征分", $"{Text(profile?.Data["name"])} · {Text(exam.Data["name"])} · {AdminResultStatistics.Format(featureScore)}")));
        }
        await repository.SaveFeatureScoresAsync(entries, cancellationToken);
        // Invalidation runs after the write so that cached result queries are rebuilt with the new
        // scores. Its boolean outcome is not checked here.
        await cache.InvalidateAsync("results");
        // The count equals the number of input rows, because every row that passes validation adds
        // exactly one entry.
        return Success(new JsonObject { ["ok"] = true, ["count"] = entries.Count });
    }

    /// <summary>
    /// Single-record version of the bulk save. Here a missing or unapproved registration gives 404,
    /// and an archived exam gives 409 instead of 400.
    /// </summary>
    public async Task<AdminEndpointResult> SaveFeatureAsync(
        string? sessionToken,
        string registrationId,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        var authorized = await ResolveAsync(sessionToken, superOnly: true, cancellationToken);
        if (authorized.Error is not null) return authorized.Error;
        var user = authorized.User!;

        var snapshot = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        var registration = snapshot.Registrations.FirstOrDefault(item =>
            item.Id == registrationId && item.Status == "approved");
        if (registration is null) return Error(404, "已通过的报名记录不存在");
        var exam = snapshot.Exams.FirstOrDefault(item => item.Id == registration.ExamId);
        // If the exam can't be found, exam?.Data is null and the check passes, so the write goes
        // ahead; only an exam that exists and carries archivedAt blocks it.
        if (exam?.Data["archivedAt"] is not null) return Error(409, "该考试已归档，特征分已永久锁定");
        var featureScore = Number(body["featureScore"]);
        if (!double.IsFinite(featureScore) || featureScore is < 0 or > 1000)
            return Error(400, "特征分必须在 0—1000 之间");
        featureScore = Math.Round(featureScore, 2, MidpointRounding.AwayFromZero);
        var profile = snapshot.Profiles.FirstOrDefault(item => item.UserId == registration.UserId);
        await repository.SaveFeatureScoresAsync(
            [new FeatureScoreWrite(
                registration.Id,
                featureScore,
                Audit(user, "登记特征分", $"{Text(profile?.Data["name"])} · {Text(exam?.Data["name"])} · {AdminResultStatistics.Format(featureScore)}"))],
            cancellationToken);
        await cache.InvalidateAsync("results");
        // Works on a deep copy, so the snapshot's registration data is left unchanged while the
        // response shows the new score.
        var nextRegistration = registration.Data.DeepClone().AsObject();
        nextRegistration["featureScore"] = featureScore;
        return Success(new JsonObject { ["ok"] = true, ["registration"] = nextRegistration });
    }

    public async Task<AdminEndpointResult> RefreshCacheAsync(string? sessionToken, CancellationToken cancellationToken)
    {
        var authorized = await ResolveAsync(sessionToken, superOnly: true, cancellationToken);
        if (authorized.Error is not null) return authorized.Error;
        // The returned flag decides which message is sent. False covers both a cache that is not
        // connected and a refresh that failed, and the message says result queries then keep
        // reading the database directly.
        var refreshed = await cache.InvalidateAsync("results");
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["refreshed"] = refreshed,
            ["cacheStatus"] = cache.Status,
            ["message"] = refreshed
                ? "成绩 Redis 缓存已刷新，后续查询将重新生成缓存"
                : "Redis 缓存当前未连接或刷新失败，成绩查询继续直接读取数据库",
        });
    }

    /// <summary>
    /// Any resolved admin may export, since the call uses superOnly: false; an auth error is
    /// wrapped by DocumentError. The export has one row per approved registration per subject that
    /// registration chose.
    /// </summary>
    public async Task<AdminDocumentResult> ExportAsync(
        string? sessionToken,
        string examId,
        IReadOnlySet<string> selectedIds,
        CancellationToken cancellationToken)
    {
        var authorized = await ResolveAsync(sessionToken, superOnly: false, cancellationToken);
        if (authorized.Error is not null) return DocumentError(authorized.Error);
        var operational = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        var directory = await directorySnapshotLoader.LoadAsync(cancellationToken);
        // An empty examId exports the results and registrations of all exams rather than a single one.
        var results = examId.Length > 0
            ? await resultSnapshotLoader.LoadForExamAsync(examId, cancellationToken)
            : await resultSnapshotLoader.LoadAsync(cancellationToken);
        var rows = new List<AdminResultExportRow>();
        // The same empty-examId rule applies to the registration filter, so results and
        // registrations stay scoped to the same exams.
        foreach (var registration in operational.Registrations.Where(item => item.Status == "approved" && (examId.Length == 0 || item.ExamId == examId)))
        {
            var exam = operational.Exams.FirstOrDefault(item => item.Id == registration.ExamId);
            var profile = operational.Profiles.FirstOrDefault(item => item.UserId == registration.UserId);
            var user = operational.Users.FirstOrDefault(item => item.Id == registration.UserId);
            var className = directory.Classes.FirstOrDefault(item => item.Id == profile?.ClassId);
            var ticket = registration.Data["admitCard"] as JsonObject;
            // Only subjects the registration chose (by SubjectIds) are exported, in the order the
            // exam lists them. A missing exam gives no subjects and therefore no rows.
            foreach (var subject in (exam?.Subjects ?? []).Where(item => SubjectIds(registration).Contains(Text(item["id"]))))
            {
                var subjectId = Text(subject["id"]);
                var result = results.FirstOrDefault(item => item.RegistrationId == registration.Id && item.SubjectId == subjectId);
                // When selectedIds is empty, every subject row is exported, including ones with no
                // stored result, which get blank score cells. When it is non-empty, rows without a
                // result or whose result id is not selected are skipped.
                if (selectedIds.Count > 0 && (result is null || !selectedIds.Contains(result.Id))) continue;
                // Fallbacks: the candidate number comes from the account, else registrationNumber;
                // the name from the profile, else the display name; the class from the class
                // record, else the profile grade. An unpublished result shows the "pending
                // publication" text instead of its grade, and the timestamp prefers UpdatedAt over
                // PublishedAt.
                rows.Add(new AdminResultExportRow(
                    user?.CandidateNumber ?? Text(registration.Data["registrationNumber"]),
                    Text(ticket?["number"]),
                    Text(profile?.Data["name"]) is { Length: > 0 } name ? name : user?.DisplayName ?? "",
                    Text(profile?.Data["school"]),
                    className?.Name ?? Text(profile?.Data["grade"]),
                    Text(exam?.Data["code"]),
                    Text(exam?.Data["name"]),
                    Text(subject["name"]),
                    Number(subject["fullScore"]),
                    AdminResultStatistics.PassText(subject),
                    (object?)result?.PassScore ?? "",
                    result is null ? "" : result.Score,
                    (object?)result?.Rank ?? "",
                    (object?)result?.RankPercent ?? "",
                    result?.Qualified == true ? "达线" : result?.Qualified == false ? "未达线" : "",
                    result is null ? "" : result.Published ? result.Grade : "待发布",
                    result?.Published == true ? "发布" : "不发布",
                    result?.UpdatedAt ?? result?.PublishedAt ?? ""));
            }
        }
        // AdminResultExporter.Build turns the rows into the bytes of the .xlsx file, which is
        // returned with status 200 and the spreadsheet MIME type.
        var bytes = AdminResultExporter.Build(rows);
        return new AdminDocumentResult(200, bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "考试成绩台账.xlsx");
    }

    /// <summary>
    /// Starts from RawResultJson and overlays ranking, candidate, exam and subject fields. Lookups
    /// use the prebuilt dictionaries; when the registration is missing, profile, account and class
    /// all stay null, and the name fields use whatever Text returns for a null node.
    /// </summary>
    private static JsonObject ResultJson(
        ResultLookups lookups,
        OperationalExam exam,
        AdminWorkflowResult result)
    {
        var registration = lookups.RegistrationById.GetValueOrDefault(result.RegistrationId);
        var profile = registration is null ? null : lookups.ProfileByUserId.GetValueOrDefault(registration.UserId);
        var account = registration is null ? null : lookups.AccountByUserId.GetValueOrDefault(registration.UserId);
        var className = profile?.ClassId is null ? null : lookups.ClassById.GetValueOrDefault(profile.ClassId);
        var subject = exam.Subjects.FirstOrDefault(item => Text(item["id"]) == result.SubjectId);
        var response = RawResultJson(result);
        response["rank"] = JsonValue.Create(result.Rank);
        response["cohortSize"] = result.CohortSize;
        response["rankPercent"] = JsonValue.Create(result.RankPercent);
        response["candidateName"] = Text(profile?.Data["name"]);
        response["candidateNumber"] = account?.CandidateNumber ?? Text(registration?.Data["registrationNumber"]);
        response["schoolName"] = Text(profile?.Data["school"]);
        response["className"] = className?.Name ?? Text(profile?.Data["grade"]);
        response["examId"] = exam.Id;
        response["examCode"] = Text(exam.Data["code"]);
        response["examName"] = Text(exam.Data["name"]);
        response["subjectName"] = Text(subject?["name"]);
        // Subject nodes are deep-cloned before they are attached, because a JsonNode already owned
        // by the subject can't also be placed in the response.
        response["fullScore"] = subject?["fullScore"]?.DeepClone();
        // An absent or empty passRule on the subject is reported as "fixed_score".
        response["passRule"] = Text(subject?["passRule"]) is { Length: > 0 } rule ? rule : "fixed_score";
        // Uses the subject's passValue, and falls back to its passScore node when passValue is
        // absent.
        response["passValue"] = (subject?["passValue"] ?? subject?["passScore"])?.DeepClone();
        response["passScore"] = JsonValue.Create(result.PassScore);
        response["cutoffRank"] = JsonValue.Create(result.CutoffRank);
        response["passText"] = AdminResultStatistics.PassText(subject);
        response["qualified"] = JsonValue.Create(result.Qualified);
        return response;
    }

    /// <summary>
    /// Builds on a copy of the registration data, adding the exam, the chosen subjects, the fee
    /// total, the payer name, the review workflow and candidate details.
    /// </summary>
    private static JsonObject RegistrationJson(
        ResultLookups lookups,
        OperationalRegistration registration)
    {
        var response = registration.Data.DeepClone().AsObject();
        var exam = lookups.Operational.Exams.FirstOrDefault(item => item.Id == registration.ExamId);
        var subjects = (exam?.Subjects ?? [])
            .Where(item => SubjectIds(registration).Contains(Text(item["id"])))
            .Select(item => (JsonNode)item.DeepClone())
            .ToArray();
        response["exam"] = exam?.Data.DeepClone();
        response["subjects"] = new JsonArray(subjects);
        // Sums the fee of each chosen subject and rounds to two decimals; for example, fees of
        // 30.5 and 20.25 give 50.75. No chosen subjects give 0.
        response["amountDue"] = Math.Round(subjects.Sum(item => Number(item?["fee"])), 2, MidpointRounding.AwayFromZero);
        response["paidByName"] = lookups.Operational.Users.FirstOrDefault(item => item.Id == registration.PaidBy)?.DisplayName ?? "";
        // Prefers a pending registration_review instance for this registration and falls back to
        // any review instance for it. "workflow" is null when none exists.
        var instance = lookups.Directory.Instances
            .FirstOrDefault(item => item.BusinessType == "registration_review" && item.BusinessId == registration.Id && item.Status == "pending")
            ?? lookups.Directory.Instances.FirstOrDefault(item => item.BusinessType == "registration_review" && item.BusinessId == registration.Id);
        response["workflow"] = instance is null ? null : WorkflowJson(lookups.Directory, instance);
        var profile = lookups.ProfileByUserId.GetValueOrDefault(registration.UserId);
        var account = lookups.AccountByUserId.GetValueOrDefault(registration.UserId);
        var className = profile?.ClassId is null ? null : lookups.ClassById.GetValueOrDefault(profile.ClassId);
        // An empty profile name falls back to the account display name, then to an empty string.
        // This is the same order the export uses.
        response["candidateName"] = Text(profile?.Data["name"]) is { Length: > 0 } name ? name : account?.DisplayName ?? "";
        response["candidateNumber"] = account?.CandidateNumber ?? Text(registration.Data["registrationNumber"]);
        response["schoolName"] = Text(profile?.Data["school"]);
        response["className"] = className?.Name ?? Text(profile?.Data["grade"]);
        var specialtyCategory = Text(profile?.Data["specialtyCategory"]);
        var specialtyType = Text(profile?.Data["specialtyType"]);
        response["specialtyCategory"] = specialtyCategory;
        response["specialtyType"] = specialtyType;
        response["specialtyLabel"] = SpecialtyLabel(specialtyCategory, specialtyType);
        return response;
    }

    /// <summary>
    /// One roster row: the registration with its candidate details, the chosen subject and the
    /// stored result for it (null when none is recorded yet).
    /// </summary>
    private static JsonNode RosterItem(
        AdminOperationalSnapshot operational,
        ResultLookups lookups,
        OperationalExam exam,
        string subjectId,
        AdminWorkflowResult? result,
        OperationalRegistration registration,
        bool featureMode)
    {
        // In feature mode the row is about the registration's feature score, so subjectId is blank
        // and result is null even when a result exists.
        var response = RegistrationJson(lookups, registration);
        response["registrationId"] = registration.Id;
        response["subjectId"] = featureMode ? "" : subjectId;
        response["featureScore"] = registration.Data["featureScore"]?.DeepClone();
        response["result"] = result is null || featureMode ? null : ResultJson(lookups, exam, result);
        return response;
    }
}
