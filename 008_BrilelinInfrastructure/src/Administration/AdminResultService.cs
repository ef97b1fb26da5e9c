/*
 * Builds the admin JSON views of exam results: a per-exam summary with score appeals and counts, a
 * filtered and paged list of result rows, and a paged roster for entering subject scores or
 * feature scores. Each public method first resolves the session, stopping with its error result if
 * there is one. It then loads the operational and directory snapshots and builds ResultLookups
 * from them. Registrations are kept only when the owner's profile is within the user's scope.
 * Users whose level is not "super" get a 404 when nothing in the exam falls in their scope.
 * Results come back through Success, and failures through Error with an HTTP-style status code.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminResultService(
    IAuthenticationStateStore authenticationState,
    AuthenticationRepository authenticationRepository,
    AdminOperationalSnapshotLoader operationalSnapshotLoader,
    AdminWorkflowResultSnapshotLoader resultSnapshotLoader,
    AdminAccountBatchSnapshotLoader directorySnapshotLoader,
    AdminResultRepository repository,
    Caching.IApplicationCache cache) : IAdminResultService
{
    public async Task<AdminEndpointResult> GetSummaryAsync(
        string sessionToken,
        string examId,
        CancellationToken cancellationToken)
    {
        var auth = await ResolveAsync(sessionToken, false, cancellationToken);
        if (auth.Error is not null) return auth.Error;
        // An empty exam id is not an error here, unlike GetAsync. It returns an empty shell so the
        // page can still show the cache status before an exam is picked.
        if (examId.Length == 0)
            return Success(new JsonObject
            {
                ["ok"] = true,
                ["selectedExamId"] = "",
                ["appeals"] = new JsonArray(),
                ["exams"] = new JsonArray(),
                ["resultCache"] = CacheStatus()
            });
        var user = auth.User!;
        var operational = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        var selectedExam = operational.Exams.FirstOrDefault(item => item.Id == examId);
        if (selectedExam is null) return Error(404, "请选择有效的考试后再读取成绩");
        var directory = await directorySnapshotLoader.LoadAsync(cancellationToken);
        var examResults = await resultSnapshotLoader.LoadForExamAsync(selectedExam.Id, cancellationToken);
        var registrationSummaries = await resultSnapshotLoader.LoadSummariesForExamAsync(selectedExam.Id, cancellationToken);
        var lookups = ResultLookups.Create(operational, directory);
        // Registrations of every status are kept here. Results are matched against this whole set,
        // while the exam counts below use only the approved subset.
        var scopedRegistrations = operational.Registrations
            .Where(item => lookups.ProfileByUserId.TryGetValue(item.UserId, out var profile) && InScope(user, profile))
            .Where(item => item.ExamId == selectedExam.Id)
            .ToArray();
        // A "super" user with no scoped registrations goes on and gets a summary with zero counts
        // and no appeals.
        if (Level(user) != "super" && scopedRegistrations.Length == 0) return Error(404, "该考试不在当前管理范围内");
        var approved = scopedRegistrations.Where(item => item.Status == "approved").ToArray();
        var selectedIds = scopedRegistrations.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        var rawScopedResults = examResults.Where(item => selectedIds.Contains(item.RegistrationId)).ToArray();
        // The BusinessId of each "score_appeal" workflow instance is treated as a result id, which
        // links appeals to result rows.
        var appealedResultIds = directory.Instances
            .Where(item => item.BusinessType == "score_appeal").Select(item => item.BusinessId).ToHashSet(StringComparer.Ordinal);
        // Only results that are both in scope and appealed are turned into JSON. Appeals whose
        // result is outside the user's scope are dropped by the filter that follows.
        var resultById = rawScopedResults.Where(item => appealedResultIds.Contains(item.Id))
            .ToDictionary(item => item.Id, item => ResultJson(lookups, selectedExam, item), StringComparer.Ordinal);
        var appealViews = directory.Instances.Where(item =>
            item.BusinessType == "score_appeal" && resultById.ContainsKey(item.BusinessId))
            .Select(item =>
            {
                var view = WorkflowJson(directory, item);
                // The result is cloned because a JsonNode can have only one parent. Two appeals on
                // the same result would otherwise throw when the shared node is attached a second
                // time.
                view["result"] = resultById[item.BusinessId].DeepClone();
                // The appeal reason is the note on the first "submit" action of the instance, or
                // an empty string if there is none.
                view["reason"] = directory.Actions.FirstOrDefault(action =>
                    action.InstanceId == item.Id && action.Action == "submit")?.Note ?? "";
                return view;
            }).ToArray();
        // ToDictionary throws if the loader returns two summaries for the same registration.
        var summaryByRegistration = registrationSummaries.ToDictionary(item => item.RegistrationId, StringComparer.Ordinal);
        var exams = operational.Exams.Select(exam =>
        {
            var view = PublicExamJson(exam);
            // Exams other than the selected one carry only their public fields and no counts.
            if (exam.Id != selectedExam.Id) return view;
            // The expected subject total is summed over approved registrations. For example, three
            // approved registrations with 2, 2 and 1 subjects give 5. With 4 scored results,
            // "missing" is 1.
            var subjectCount = approved.Sum(item => SubjectIds(item).Count);
            var registrationSummaryRows = approved.Select(item =>
                    summaryByRegistration.GetValueOrDefault(item.Id))
                .Where(item => item is not null)
                .Cast<AdminRegistrationResultSummary>().ToArray();
            view["registrationCount"] = approved.Length;
            view["enrolledSubjects"] = subjectCount;
            // "scored" counts results for every scoped registration, approved or not. The clamp in
            // "missing" therefore keeps it at 0 when results outnumber enrolled subjects, for
            // example 6 results against 5 subjects.
            view["scored"] = rawScopedResults.Length;
            view["published"] = rawScopedResults.Count(item => item.Published);
            view["missing"] = Math.Max(0, subjectCount - rawScopedResults.Length);
            // Only complete registrations are split into qualified and unqualified. A complete row
            // whose Qualified is null counts toward "complete" but toward neither of the other
            // two.
            view["complete"] = registrationSummaryRows.Count(item => item.Complete);
            view["qualified"] = registrationSummaryRows.Count(item => item.Complete && item.Qualified == true);
            view["unqualified"] = registrationSummaryRows.Count(item => item.Complete && item.Qualified == false);
            view["appeals"] = appealViews.Length;
            return view;
        }).ToArray();
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["selectedExamId"] = selectedExam.Id,
            ["appeals"] = new JsonArray(appealViews),
            ["exams"] = new JsonArray(exams),
            ["resultCache"] = CacheStatus()
        });
    }

    public async Task<AdminEndpointResult> GetAsync(
        string sessionToken,
        string examId,
        int page,
        int pageSize,
        string query,
        string status,
        CancellationToken cancellationToken)
    {
        var auth = await ResolveAsync(sessionToken, false, cancellationToken);
        if (auth.Error is not null) return auth.Error;
        if (examId.Length == 0) return Error(400, "请选择考试后再读取成绩明细");
        var user = auth.User!;
        var operational = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        var exam = operational.Exams.FirstOrDefault(item => item.Id == examId);
        if (exam is null) return Error(404, "考试不存在");
        var directory = await directorySnapshotLoader.LoadAsync(cancellationToken);
        var lookups = ResultLookups.Create(operational, directory);
        // Unlike the summary, the detail list considers only approved registrations.
        var scopedRegistrationIds = operational.Registrations
            .Where(item => item.ExamId == exam.Id && item.Status == "approved" &&
                           lookups.ProfileByUserId.TryGetValue(item.UserId, out var profile) && InScope(user, profile))
            .Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        if (Level(user) != "super" && scopedRegistrationIds.Count == 0) return Error(404, "该考试不在当前管理范围内");
        var results = (await resultSnapshotLoader.LoadForExamAsync(exam.Id, cancellationToken))
            .Where(item => scopedRegistrationIds.Contains(item.RegistrationId));
        // An empty status means "all". Any value that is not listed also falls through to the
        // unfiltered results.
        status = status.Length == 0 ? "all" : status;
        results = status switch
        {
            "published" => results.Where(item => item.Published),
            "draft" => results.Where(item => !item.Published),
            "qualified" => results.Where(item => item.Qualified == true),
            "unqualified" => results.Where(item => item.Qualified == false),
            _ => results
        };
        // Search is a case-insensitive substring match on the text built by ResultSearchText,
        // after trimming the query.
        var normalizedQuery = query.Trim();
        if (normalizedQuery.Length > 0)
            results = results.Where(item => ResultSearchText(lookups, exam, item)
                .Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase));
        // Candidate numbers are compared ordinally, so "10" sorts before "9" and a missing account
        // (null number) sorts first. The subject id breaks ties.
        var filtered = results.OrderBy(item => lookups.AccountByRegistrationId.GetValueOrDefault(item.RegistrationId)?.CandidateNumber, StringComparer.Ordinal)
            .ThenBy(item => item.SubjectId, StringComparer.Ordinal).ToArray();
        // Paging is applied after filtering, so the total shown is the filtered count.
        var pagination = Page(filtered.Length, page, pageSize, "resultTable");
        var items = filtered.Skip(pagination.Offset).Take(pagination.PageSize)
            .Select(item => ResultJson(lookups, exam, item)).ToArray();
        return Success(new JsonObject { ["ok"] = true, ["items"] = new JsonArray(items), ["pagination"] = pagination.Json });
    }

    public async Task<AdminEndpointResult> GetRosterAsync(
        string sessionToken,
        string examId,
        string subjectId,
        bool featureMode,
        int page,
        int pageSize,
        string query,
        string status,
        CancellationToken cancellationToken)
    {
        var auth = await ResolveAsync(sessionToken, true, cancellationToken);
        if (auth.Error is not null) return auth.Error;
        var user = auth.User!;
        var operational = await operationalSnapshotLoader.LoadAsync(cancellationToken);
        var exam = operational.Exams.FirstOrDefault(item => item.Id == examId);
        if (exam is null) return Error(404, "考试不存在");
        // In subject mode the subject id must match the "id" of one of the exam's subjects.
        // Feature mode skips this check and ignores the subject.
        if (!featureMode && exam.Subjects.All(item => item["id"]?.GetValue<string>() != subjectId))
            return Error(400, "请选择有效的考试科目");
        var directory = await directorySnapshotLoader.LoadAsync(cancellationToken);
        var lookups = ResultLookups.Create(operational, directory);
        // Feature mode reads scores from registration data, so no result rows are loaded. Subject
        // mode loads only that subject's results.
        var results = featureMode
            ? Array.Empty<AdminWorkflowResult>()
            : await resultSnapshotLoader.LoadForExamAsync(exam.Id, cancellationToken, subjectId);
        // Each registration is expected to have at most one result per subject. A duplicate would
        // make ToDictionary throw.
        var resultByRegistration = results.ToDictionary(item => item.RegistrationId, StringComparer.Ordinal);
        // In subject mode a candidate must be approved and enrolled in the subject. In feature
        // mode every approved, in-scope registration of the exam is listed.
        var allCandidates = operational.Registrations
            .Where(item => item.ExamId == exam.Id && item.Status == "approved" && (featureMode || SubjectIds(item).Contains(subjectId)) &&
                           lookups.ProfileByUserId.TryGetValue(item.UserId, out var profile) && InScope(user, profile)).ToArray();
        IEnumerable<OperationalRegistration> rosterQuery = allCandidates
            .OrderBy(item => lookups.AccountByRegistrationId.GetValueOrDefault(item.Id)?.CandidateNumber, StringComparer.Ordinal);
        var candidates = rosterQuery.ToArray();
        var pagination = Page(candidates.Length, page, pageSize, featureMode ? "featureScoreTable" : "resultEntryTable");
        var items = candidates.Skip(pagination.Offset).Take(pagination.PageSize)
            .Select(item => RosterItem(operational, lookups, exam, subjectId, resultByRegistration.GetValueOrDefault(item.Id), item, featureMode)).ToArray();
        // The counts cover all candidates, not just the current page. In feature mode "recorded"
        // means a non-zero featureScore, so it equals "modified", and "published" means
        // featureScoreVisibility parses as true. "modified" and "specialty" read registration data
        // in both modes.
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["items"] = new JsonArray(items),
            ["pagination"] = pagination.Json,
            ["counts"] = new JsonObject
            {
                ["total"] = allCandidates.Length,
                ["recorded"] = allCandidates.Count(item => featureMode ? Number(item.Data["featureScore"]) != 0 : resultByRegistration.ContainsKey(item.Id)),
                ["published"] = allCandidates.Count(item => featureMode ? bool.TryParse(Text(item.Data["featureScoreVisibility"]), out var visible) && visible : resultByRegistration.GetValueOrDefault(item.Id)?.Published == true),
                ["modified"] = allCandidates.Count(item => Number(item.Data["featureScore"]) != 0),
                ["specialty"] = allCandidates.Count(item => !string.IsNullOrWhiteSpace(Text(item.Data["featureScoreSource"])))
            }
        });
    }
}
