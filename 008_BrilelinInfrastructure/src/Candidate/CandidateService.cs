using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Brilelin.Application.Candidate;
using Brilelin.Application.Public;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Security;
using static Brilelin.Infrastructure.Administration.AdminJson;

namespace Brilelin.Infrastructure.Candidate;

/// <summary>
/// The candidate portal. Every call resolves the session to an active, unarchived candidate
/// account; the same 401 as the admin services answers a missing or unknown session, and 403 an
/// account of another role. Profile changes, registrations and score appeals open their review
/// workflow (profile_change, registration_review, score_appeal) at its first step, assigned to the
/// least-loaded admin of that step's level in the candidate's school or class.
/// </summary>
internal sealed class CandidateService(
    IAuthenticationStateStore authenticationState,
    AuthenticationRepository authenticationRepository,
    CandidateReadSnapshotLoader snapshotLoader,
    CandidateWriteRepository writeRepository,
    CandidateAdmissionRepository admissionRepository,
    RegionCatalog regionCatalog,
    DocumentVerificationCodeService documentCodes,
    IPublicQueryService publicQueries) : ICandidateService
{
    public async Task<CandidateEndpointResult> GetDashboardAsync(string sessionToken, CancellationToken cancellationToken)
    {
        var (candidate, error) = await ResolveAsync(sessionToken, cancellationToken);
        if (error is not null) return error;
        var snapshot = await snapshotLoader.LoadAsync(candidate!.User.Id, cancellationToken);
        var now = DateTimeOffset.UtcNow;
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["organizationName"] = snapshot.OrganizationName,
            ["user"] = UserJson(candidate.User),
            ["profile"] = candidate.Profile.DeepClone(),
            ["stats"] = new JsonObject
            {
                ["openExams"] = snapshot.Exams.Count(exam => RegistrationState(exam, now) == "open"),
                ["registrations"] = snapshot.Registrations.Count,
                ["approvedRegistrations"] = snapshot.Registrations.Count(item => item.Status == "approved"),
                ["admitCards"] = snapshot.Registrations.Count(item => item.AdmitCard is not null),
                ["publishedResults"] = snapshot.Results.Count(item => item.Published)
            },
            ["pendingWorkflows"] = new JsonArray([.. OwnInstances(snapshot, candidate).Where(item => item.Status == "pending").Select(item => (JsonNode)WorkflowJson(snapshot, item))])
        });
    }

    public async Task<CandidateEndpointResult> GetNoticesAsync(string sessionToken, CancellationToken cancellationToken)
    {
        var (candidate, error) = await ResolveAsync(sessionToken, cancellationToken);
        if (error is not null) return error;
        var announcements = await publicQueries.GetAnnouncementsAsync(cancellationToken);
        var admission = await admissionRepository.LoadAsync(cancellationToken);
        // Notifications addressed to this candidate (admission notices and the like) come first.
        var personal = admission.Records.Where(item => item.Kind == "notification" && item.UserId == candidate!.User.Id)
            .OrderByDescending(item => item.UpdatedAt, StringComparer.Ordinal)
            .Select(item => (JsonNode)RecordJson(item));
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["notifications"] = new JsonArray([.. personal]),
            ["notices"] = (announcements["notices"] ?? new JsonArray()).DeepClone()
        });
    }

    public async Task<CandidateEndpointResult> GetProfileAsync(string sessionToken, CancellationToken cancellationToken)
    {
        var (candidate, error) = await ResolveAsync(sessionToken, cancellationToken);
        if (error is not null) return error;
        var snapshot = await snapshotLoader.LoadAsync(candidate!.User.Id, cancellationToken);
        // This takes the first matching instance in snapshot order, whatever its status.
        var workflow = snapshot.WorkflowInstances.FirstOrDefault(item => item.BusinessType == "profile_change" && item.BusinessId == Text(candidate.Profile["id"]));
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["user"] = UserJson(candidate.User),
            ["profile"] = candidate.Profile.DeepClone(),
            ["workflow"] = workflow is null ? null : WorkflowJson(snapshot, workflow)
        });
    }

    public async Task<CandidateEndpointResult> GetExamsAsync(string sessionToken, CancellationToken cancellationToken)
    {
        var (candidate, error) = await ResolveAsync(sessionToken, cancellationToken);
        if (error is not null) return error;
        var snapshot = await snapshotLoader.LoadAsync(candidate!.User.Id, cancellationToken);
        var now = DateTimeOffset.UtcNow;
        var exams = snapshot.Exams.Where(exam => exam.Status == "published" && string.IsNullOrEmpty(exam.ArchivedAt)).Select(exam =>
        {
            var json = ExamJson(exam);
            json["registrationState"] = RegistrationState(exam, now);
            // This is true for a registration in any status, including pending.
            json["registered"] = snapshot.Registrations.Any(item => item.ExamId == exam.Id);
            return (JsonNode)json;
        });
        return Success(new JsonObject { ["ok"] = true, ["exams"] = new JsonArray([.. exams]) });
    }

    public async Task<CandidateEndpointResult> GetRegistrationsAsync(string sessionToken, CancellationToken cancellationToken)
    {
        var (candidate, error) = await ResolveAsync(sessionToken, cancellationToken);
        if (error is not null) return error;
        var snapshot = await snapshotLoader.LoadAsync(candidate!.User.Id, cancellationToken);
        var now = DateTimeOffset.UtcNow;
        // Ordinal comparison sorts newest first because the timestamps share one fixed format.
        var registrations = snapshot.Registrations.OrderByDescending(item => item.CreatedAt, StringComparer.Ordinal).Select(registration =>
        {
            var exam = snapshot.Exams.FirstOrDefault(item => item.Id == registration.ExamId);
            var json = RegistrationJson(registration, exam);
            var workflow = snapshot.WorkflowInstances.FirstOrDefault(item => item.BusinessType == "registration_review" && item.BusinessId == registration.Id);
            json["workflow"] = workflow is null ? null : WorkflowJson(snapshot, workflow);
            json["admitCard"] = registration.AdmitCard is null ? null : new JsonObject
            {
                ["number"] = registration.AdmitCard.Number,
                ["testCenter"] = registration.AdmitCard.TestCenter,
                ["generatedAt"] = registration.AdmitCard.GeneratedAt,
                ["downloadable"] = exam is not null && AdmitCardOpen(exam, now)
            };
            return (JsonNode)json;
        });
        return Success(new JsonObject { ["ok"] = true, ["registrations"] = new JsonArray([.. registrations]) });
    }

    public async Task<CandidateEndpointResult> GetResultsAsync(string sessionToken, string verificationBaseUrl, CancellationToken cancellationToken)
    {
        var (candidate, error) = await ResolveAsync(sessionToken, cancellationToken);
        if (error is not null) return error;
        var snapshot = await snapshotLoader.LoadAsync(candidate!.User.Id, cancellationToken);
        var reports = new JsonArray();
        foreach (var registration in snapshot.Registrations)
        {
            // Only published results are shown; the score report code signs exactly those.
            var published = snapshot.Results.Where(item => item.RegistrationId == registration.Id && item.Published).ToArray();
            if (published.Length == 0) continue;
            var exam = snapshot.Exams.FirstOrDefault(item => item.Id == registration.ExamId);
            // The code is computed over published results only, matching what is shown.
            var code = documentCodes.ScoreReportCode(registration.Id, registration.UserId, registration.ExamId,
                published.Select(item => new ScoreSignatureItem(item.SubjectId, item.Score, item.PublishedAt, item.UpdatedAt)));
            var summary = snapshot.ResultSummaries.FirstOrDefault(item => item.RegistrationId == registration.Id);
            reports.Add(new JsonObject
            {
                ["registrationId"] = registration.Id,
                ["examId"] = registration.ExamId,
                ["examName"] = exam?.Name ?? "",
                ["results"] = new JsonArray([.. published.Select(result =>
                {
                    var subject = exam?.Subjects.FirstOrDefault(item => item.Id == result.SubjectId);
                    var appeal = snapshot.WorkflowInstances.FirstOrDefault(item => item.BusinessType == "score_appeal" && item.BusinessId == result.Id);
                    return (JsonNode)new JsonObject
                    {
                        ["id"] = result.Id, ["subjectId"] = result.SubjectId, ["subjectName"] = subject?.Name ?? "", ["fullScore"] = subject?.FullScore,
                        ["score"] = result.Score, ["grade"] = result.Grade, ["rank"] = result.Rank, ["cohortSize"] = result.CohortSize,
                        ["rankPercent"] = result.RankPercent, ["qualified"] = result.Qualified, ["passScore"] = result.PassScore,
                        ["publishedAt"] = result.PublishedAt, ["appeal"] = appeal is null ? null : WorkflowJson(snapshot, appeal)
                    };
                })]),
                ["summary"] = summary is null ? null : new JsonObject
                {
                    ["totalScore"] = summary.TotalScore, ["fullScore"] = summary.FullScore, ["complete"] = summary.Complete,
                    ["rank"] = summary.Rank, ["cohortSize"] = summary.CohortSize, ["rankPercent"] = summary.RankPercent, ["qualified"] = summary.Qualified
                },
                ["verificationCode"] = code,
                ["verificationUrl"] = VerificationUrl(verificationBaseUrl, code)
            });
        }
        return Success(new JsonObject { ["ok"] = true, ["reports"] = reports });
    }

    public async Task<CandidateEndpointResult> GetAdmissionsAsync(string sessionToken, string verificationBaseUrl, CancellationToken cancellationToken)
    {
        var (candidate, error) = await ResolveAsync(sessionToken, cancellationToken);
        if (error is not null) return error;
        var snapshot = await snapshotLoader.LoadAsync(candidate!.User.Id, cancellationToken);
        var admission = await admissionRepository.LoadAsync(cancellationToken);
        var userId = candidate.User.Id;
        var examIds = snapshot.Registrations.Where(item => item.Status == "approved").Select(item => item.ExamId).ToHashSet(StringComparer.Ordinal);
        // Admission data appears only for exams with an approved registration and an enabled
        // setting.
        var items = admission.Records.Where(item => item.Kind == "setting" && examIds.Contains(item.ExamId) && JsBoolean(item.Payload["enabled"])).Select(setting =>
        {
            var plans = admission.Records.Where(item => item.Kind == "plan" && item.ExamId == setting.ExamId && item.Status == "approved").Select(plan => (JsonNode)new JsonObject
            {
                ["schoolId"] = plan.SchoolId,
                ["schoolName"] = plan.SchoolId is not null && admission.Schools.TryGetValue(plan.SchoolId, out var school) ? school.Name : "",
                ["categories"] = (plan.Payload["categories"] ?? new JsonArray()).DeepClone()
            });
            var placements = admission.Records.Where(item => item.Kind == "placement" && item.ExamId == setting.ExamId && item.UserId == userId).Select(placement =>
            {
                var json = RecordJson(placement);
                json["schoolName"] = placement.SchoolId is not null && admission.Schools.TryGetValue(placement.SchoolId, out var school) ? school.Name : "";
                // Only final placements get a verification code. It is derived from the
                // placement's id, school, exam, category, notice number and UpdatedAt.
                if (placement.Status == "final")
                {
                    var code = documentCodes.AdmissionNoticeCode(placement.Id, userId, placement.SchoolId ?? "", placement.ExamId,
                        Text(placement.Payload["categoryCode"]), Text(placement.Payload["noticeNumber"]), placement.UpdatedAt);
                    json["verificationCode"] = code;
                    json["verificationUrl"] = VerificationUrl(verificationBaseUrl, code);
                }
                return (JsonNode)json;
            });
            var preference = admission.Records.Where(item => item.Kind == "preference" && item.ExamId == setting.ExamId && item.UserId == userId)
                .OrderByDescending(item => Integer(item.Payload["round"], 1)).FirstOrDefault();
            return (JsonNode)new JsonObject
            {
                ["examId"] = setting.ExamId,
                ["examName"] = snapshot.Exams.FirstOrDefault(item => item.Id == setting.ExamId)?.Name ?? "",
                ["setting"] = RecordJson(setting),
                ["plans"] = new JsonArray([.. plans]),
                ["preference"] = preference is null ? null : RecordJson(preference),
                ["placements"] = new JsonArray([.. placements])
            };
        });
        return Success(new JsonObject { ["ok"] = true, ["admissions"] = new JsonArray([.. items]) });
    }

    public async Task<CandidateEndpointResult> UpdateProfileAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken)
    {
        var (candidate, error) = await ResolveAsync(sessionToken, cancellationToken);
        if (error is not null) return error;
        var snapshot = await snapshotLoader.LoadAsync(candidate!.User.Id, cancellationToken);
        var profile = candidate.Profile.DeepClone().AsObject();
        var profileId = Text(profile["id"]);
        // Only a pending change blocks editing. A finished review, approved or not, allows a new
        // submission.
        if (snapshot.WorkflowInstances.Any(item => item.BusinessType == "profile_change" && item.BusinessId == profileId && item.Status == "pending"))
            return Error(409, "考生资料正在审批中，请等待审核完成后再修改");
        foreach (var (key, maximum) in new[] { ("name", 50), ("gender", 10), ("idNumber", 40), ("phone", 30), ("email", 100), ("address", 200),
                     ("emergencyContact", 50), ("emergencyPhone", 30), ("nativePlace", 100), ("birthDate", 20), ("ethnicity", 30), ("postalCode", 20),
                     ("guardianName", 50), ("guardianPhone", 30), ("specialtyCategory", 50), ("specialtyType", 50), ("specialtyCertificate", 200), ("policyEligibility", 200) })
        {
            // Keys absent from the body keep their stored value. Unlisted keys in the body are
            // ignored.
            if (body.ContainsKey(key)) profile[key] = Clean(Text(body[key]), maximum);
        }
        // The required fields are checked after merging, so they may come from the stored profile.
        if (new[] { "name", "gender", "idNumber", "phone" }.Any(key => Text(profile[key]).Length == 0))
            return Error(400, "姓名、性别、证件号码和手机号必填");
        // The stored codes are used only when a body key is absent or JSON null. An empty string
        // in the body is passed to the catalog as is. The stored names are then always replaced by
        // the catalog's.
        var region = regionCatalog.Resolve(Text(body["provinceCode"] ?? profile["provinceCode"]), Text(body["cityCode"] ?? profile["cityCode"]), Text(body["districtCode"] ?? profile["districtCode"]));
        if (region is null) return Error(400, "省、市或区县代码无效，或上下级不匹配");
        profile["provinceCode"] = region.ProvinceCode; profile["provinceName"] = region.ProvinceName;
        profile["cityCode"] = region.CityCode; profile["cityName"] = region.CityName;
        profile["districtCode"] = region.DistrictCode; profile["districtName"] = region.DistrictName;
        var selection = await writeRepository.FindSchoolClassAsync(Text(body["schoolId"] ?? profile["schoolId"]), Text(body["classId"] ?? profile["classId"]), cancellationToken);
        if (selection is null) return Error(400, "请选择有效的学校和班级");
        profile["schoolId"] = selection.SchoolId; profile["school"] = selection.SchoolName;
        profile["classId"] = selection.ClassId; profile["grade"] = selection.ClassName;
        // The own profile id is passed so keeping one's current number is not a conflict.
        if (await writeRepository.IdNumberExistsAsync(profileId, Text(profile["idNumber"]), cancellationToken))
            return Error(409, "该证件号码已被其他考生使用");
        if (body["specialtyTypes"] is JsonArray types) profile["specialtyTypes"] = types.DeepClone();

        // The workflow starts before any review fields change. On failure the clone is dropped and
        // the stored profile is untouched.
        var start = StartWorkflow(snapshot, "profile_change", profileId, candidate.User.Id, selection.SchoolId, selection.ClassId, "提交资料审核");
        if (start.Error is not null) return start.Error;
        profile["profileCompleted"] = true;
        // Each submission puts the profile back under review and clears the previous reviewer's
        // note, time and id.
        profile["status"] = "pending";
        profile["reviewNote"] = "";
        profile["reviewedAt"] = null;
        profile["reviewerId"] = null;
        profile["updatedAt"] = NowIso();
        await writeRepository.UpdateProfileAsync(profile, Text(profile["name"]), start.Instance, start.Action, cancellationToken);
        return Success(new JsonObject { ["ok"] = true, ["profile"] = profile, ["workflow"] = WorkflowJson(snapshot, start.Instance!, start.Action) });
    }

    public async Task<CandidateEndpointResult> CreateRegistrationAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken)
    {
        var (candidate, error) = await ResolveAsync(sessionToken, cancellationToken);
        if (error is not null) return error;
        var snapshot = await snapshotLoader.LoadAsync(candidate!.User.Id, cancellationToken);
        var exam = snapshot.Exams.FirstOrDefault(item => item.Id == Text(body["examId"]) && item.Status == "published" && string.IsNullOrEmpty(item.ArchivedAt));
        if (exam is null) return Error(404, "考试不存在或未开放");
        if (RegistrationState(exam, DateTimeOffset.UtcNow) != "open") return Error(409, "当前不在该考试的报名时间内");
        // Only an approved profile may register. A pending profile change therefore blocks new
        // registrations.
        if (Text(candidate.Profile["status"]) != "approved") return Error(409, "请先完善考生资料并通过审核后再报名");
        // A missing or non-array subjectIds becomes empty. Duplicates collapse, and one unknown id
        // rejects the whole request.
        var subjectIds = (body["subjectIds"] as JsonArray ?? []).Select(item => Text(item)).Distinct(StringComparer.Ordinal).ToArray();
        if (subjectIds.Length == 0 || subjectIds.Any(id => exam.Subjects.All(subject => subject.Id != id)))
            return Error(400, "请选择本场考试的有效科目");
        if (await writeRepository.RegistrationExistsAsync(candidate.User.Id, exam.Id, cancellationToken))
            return Error(409, "你已报名该考试");
        var numberRuleId = await writeRepository.GetActiveNumberRuleIdAsync(cancellationToken);
        if (numberRuleId is null) return Error(409, "尚未配置可用的报名号生成规则");

        // Subjects are stored in the exam's order, not the order in the request.
        var registration = new CandidateRegistration(Uid("registration"), candidate.User.Id, exam.Id, [.. exam.Subjects.Where(item => subjectIds.Contains(item.Id)).Select(item => item.Id)],
            "pending", "unpaid", null!, null!, NowIso(), null!, "", "", numberRuleId, 0, null!);
        var start = StartWorkflow(snapshot, "registration_review", registration.Id, candidate.User.Id, Text(candidate.Profile["schoolId"]), Text(candidate.Profile["classId"]), "提交考试报名");
        if (start.Error is not null) return start.Error;
        await writeRepository.CreateRegistrationAsync(registration, start.Instance, start.Action, cancellationToken);
        var json = RegistrationJson(registration, exam);
        json["workflow"] = WorkflowJson(snapshot, start.Instance!, start.Action);
        return new CandidateEndpointResult(201, new JsonObject { ["ok"] = true, ["registration"] = json });
    }

    public async Task<CandidateEndpointResult> CreateScoreAppealAsync(string sessionToken, string resultId, JsonObject body, CancellationToken cancellationToken)
    {
        var (candidate, error) = await ResolveAsync(sessionToken, cancellationToken);
        if (error is not null) return error;
        var snapshot = await snapshotLoader.LoadAsync(candidate!.User.Id, cancellationToken);
        var result = snapshot.Results.FirstOrDefault(item => item.Id == resultId && item.Published);
        if (result is null) return Error(404, "成绩不存在或尚未发布");
        var registration = snapshot.Registrations.First(item => item.Id == result.RegistrationId);
        var exam = snapshot.Exams.FirstOrDefault(item => item.Id == registration.ExamId);
        // A null exam passes this check, and its name then shows as empty in the audit text.
        if (!string.IsNullOrEmpty(exam?.ArchivedAt)) return Error(409, "该考试已归档，成绩已永久锁定");
        var reason = Clean(Text(body["reason"]), 300);
        if (reason.Length == 0) return Error(400, "请填写复议理由");
        // Any earlier appeal for this result blocks a new one, whatever its status. Each published
        // result can be appealed once.
        if (snapshot.WorkflowInstances.Any(item => item.BusinessType == "score_appeal" && item.BusinessId == result.Id))
            return Error(409, "该科目成绩已提交过复议");
        var start = StartWorkflow(snapshot, "score_appeal", result.Id, candidate.User.Id, Text(candidate.Profile["schoolId"]), Text(candidate.Profile["classId"]), reason);
        if (start.Error is not null) return start.Error;
        var subject = exam?.Subjects.FirstOrDefault(item => item.Id == result.SubjectId);
        await writeRepository.CreateWorkflowAsync(start.Instance!, start.Action!,
            new CandidateAuditLog(Uid("log"), candidate.User.Id, "提交成绩复议", $"{Text(candidate.Profile["name"])} · {exam?.Name} · {subject?.Name}", NowIso()), cancellationToken);
        return new CandidateEndpointResult(201, new JsonObject { ["ok"] = true, ["workflow"] = WorkflowJson(snapshot, start.Instance!, start.Action) });
    }

    public async Task<CandidateDocumentResult> GetAdmitCardAsync(string sessionToken, string registrationId, CancellationToken cancellationToken)
    {
        const string fileName = "准考证.html";
        var (candidate, error) = await ResolveAsync(sessionToken, cancellationToken);
        // Errors still carry the generic file name. Only a successful render uses exam and
        // candidate names.
        if (error is not null) return new CandidateDocumentResult(error.StatusCode, null, fileName, error.Body);
        var snapshot = await snapshotLoader.LoadAsync(candidate!.User.Id, cancellationToken);
        var registration = snapshot.Registrations.FirstOrDefault(item => item.Id == registrationId);
        var exam = snapshot.Exams.FirstOrDefault(item => item.Id == registration?.ExamId);
        if (registration is null || exam is null) return DocumentError(404, "报名记录不存在", fileName);
        // The order of checks decides the reported error: unknown registration 404, then not
        // approved or no card 409, then outside the download window 409.
        if (registration.Status != "approved" || registration.AdmitCard is null) return DocumentError(409, "该报名尚未生成准考证", fileName);
        if (!AdmitCardOpen(exam, DateTimeOffset.UtcNow)) return DocumentError(409, "当前不在准考证下载时间内", fileName);
        var html = CandidateAdmitCardRenderer.Render(snapshot, candidate.User, candidate.Profile, registration, exam);
        return new CandidateDocumentResult(200, html, $"{exam.Name}-{Text(candidate.Profile["name"])}-准考证.html", null);
    }

    public async Task<CandidateEndpointResult> UpdateAdmissionPreferencesAsync(string sessionToken, string examId, JsonObject body, CancellationToken cancellationToken)
    {
        var (candidate, error) = await ResolveAsync(sessionToken, cancellationToken);
        if (error is not null) return error;
        var userId = candidate!.User.Id;
        var snapshot = await snapshotLoader.LoadAsync(userId, cancellationToken);
        if (!snapshot.Registrations.Any(item => item.ExamId == examId && item.Status == "approved"))
            return Error(403, "只有该考试审核通过的考生可以填报志愿");
        var admission = await admissionRepository.LoadAsync(cancellationToken);
        var setting = admission.Records.FirstOrDefault(item => item.Kind == "setting" && item.ExamId == examId && JsBoolean(item.Payload["enabled"]));
        if (setting is null || setting.Status is not ("filling" or "supplementary")) return Error(409, "当前未开放志愿填报");
        var now = DateTimeOffset.UtcNow;
        // && binds tighter than ||, so this reads as (start parses and now is before it) or (end
        // parses and now is after it). A bound that is missing or does not parse leaves that side
        // of the window open.
        if (TryDate(Text(setting.Payload["preferenceStart"]), out var start) && now < start
            || TryDate(Text(setting.Payload["preferenceEnd"]), out var end) && now > end)
            return Error(409, "当前不在志愿填报时间内");
        var round = Integer(setting.Payload["round"], 1);
        var plans = admission.Records.Where(item => item.Kind == "plan" && item.ExamId == examId && item.Status == "approved").ToArray();
        var choices = new JsonArray();
        foreach (var choice in body["choices"] as JsonArray ?? [])
        {
            var schoolId = Text(choice?["schoolId"]);
            var categoryCode = Text(choice?["categoryCode"]);
            var offered = plans.Any(plan => plan.SchoolId == schoolId && (plan.Payload["categories"] as JsonArray ?? []).Any(category => Text(category?["code"]) == categoryCode));
            // Choices are checked in request order and the first one without an approved plan
            // offering that school and category fails the whole submission. The message counts
            // from 1, so the third bad choice reports "第 3 个".
            if (!offered) return Error(400, $"第 {choices.Count + 1} 个志愿不是本考试已审核的招生计划");
            choices.Add(new JsonObject { ["schoolId"] = schoolId, ["categoryCode"] = categoryCode, ["preferenceType"] = Text(choice?["preferenceType"]) is { Length: > 0 } type ? type : "general" });
        }
        // This check comes after the loop, so an invalid choice is reported before an empty list
        // is.
        if (choices.Count == 0) return Error(400, "请至少填报一个志愿");
        // The id depends only on exam, user and round. A resubmission in the same round replaces
        // that record and raises its counter. A new round gets a new record whose counter starts
        // again at zero.
        var id = $"admission_preference_{examId}_{userId}_{round}";
        var existing = admission.Records.FirstOrDefault(item => item.Id == id);
        var submissions = Integer(existing?.Payload["submissionCount"], 0);
        var maximum = Integer(setting.Payload["maxSubmissions"], 0);
        // A maxSubmissions of zero, or one missing or not an integer, means no limit. With a limit
        // of 3, a stored count of 2 saves with 3, and a stored count of 3 is refused.
        if (maximum > 0 && submissions >= maximum) return Error(409, $"本轮志愿最多可提交 {maximum} 次");
        var timestamp = NowIso();
        var record = new CandidateAdmissionRecord(id, "preference", examId, userId, null!, "submitted",
            new JsonObject { ["round"] = round, ["choices"] = choices, ["submittedAt"] = timestamp, ["submissionCount"] = submissions + 1 },
            existing?.CreatedAt ?? timestamp, timestamp);
        await admissionRepository.SavePreferenceAsync(record, cancellationToken);
        return Success(new JsonObject { ["ok"] = true, ["preference"] = RecordJson(record) });
    }

    private sealed record CandidateContext(AuthenticationUser User, JsonObject Profile);

    private async Task<(CandidateContext? Candidate, CandidateEndpointResult? Error)> ResolveAsync(string sessionToken, CancellationToken cancellationToken)
    {
        // An empty token, an unknown session and an inactive or archived account all give the same
        // 401, so a caller cannot tell them apart. A role mismatch is only reported for a live
        // account.
        if (string.IsNullOrEmpty(sessionToken)) return (null, Error(401, "请先登录"));
        var userId = await authenticationState.GetSessionUserIdAsync(sessionToken);
        if (userId is null) return (null, Error(401, "请先登录"));
        var user = await authenticationRepository.FindUserByIdAsync(userId, cancellationToken);
        if (user is null || !user.Active || user.ArchivedAt is not null) return (null, Error(401, "请先登录"));
        if (user.Role != "candidate") return (null, Error(403, "当前账号无权执行此操作"));
        var profile = await authenticationRepository.GetCandidateProfileAsync(user.Id, cancellationToken);
        return profile is null ? (null, Error(404, "考生资料不存在")) : (new CandidateContext(user, profile), null);
    }

    private sealed record WorkflowStart(CandidateWorkflowInstance? Instance, CandidateWorkflowAction? Action, CandidateEndpointResult? Error);

    /// <summary>
    /// Opens a pending instance of the active workflow for the business type at its first step. The
    /// assignee is the active admin of that step's level (and the candidate's school or class) with
    /// the fewest pending instances, then the fewest hand-offs, then the earliest account.
    /// </summary>
    private static WorkflowStart StartWorkflow(CandidateReadSnapshot snapshot, string businessType, string businessId, string actorId, string? schoolId, string? classId, string note)
    {
        var workflow = snapshot.Workflows.FirstOrDefault(item => item.BusinessType == businessType && item.Active);
        // The first step is the lowest Position, and the instance's CurrentStep records that
        // Position rather than an index.
        var step = workflow?.Steps.OrderBy(item => item.Position).FirstOrDefault();
        if (workflow is null || step is null) return new(null, null, Error(409, "该业务尚未配置审批流程"));
        var assignee = snapshot.Users.Values
            .Where(item => item.Role == "admin" && item.Active && item.ArchivedAt is null && (item.AdminLevel ?? "super") == step.AdminLevel && step.AdminLevel switch
            {
                "super" => true,
                "school" => !string.IsNullOrEmpty(schoolId) && item.SchoolId == schoolId,
                "class" => !string.IsNullOrEmpty(schoolId) && !string.IsNullOrEmpty(classId) && item.SchoolId == schoolId && item.ClassId == classId,
                _ => false
            })
            .OrderBy(item => snapshot.WorkflowInstances.Count(instance => instance.Status == "pending" && instance.AssigneeId == item.Id))
            .ThenBy(item => snapshot.WorkflowActions.Count(action => action.ToAssigneeId == item.Id))
            .ThenBy(item => item.CreatedAt, StringComparer.Ordinal)
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .FirstOrDefault();
        // Nothing has been written at this point. Every caller returns this error before its
        // repository write, so a missing assignee leaves no half-started request.
        if (assignee is null) return new(null, null, Error(409, $"没有可承接“{step.Name}”的管理员"));
        var now = NowIso();
        var instance = new CandidateWorkflowInstance(Uid("flow"), workflow.Id, businessType, businessId, "pending", step.Position, assignee.Id, now, null);
        // The submit action shares the instance's timestamp and names the chosen assignee as its
        // target.
        return new(instance, new CandidateWorkflowAction(Uid("flow_action"), instance.Id, actorId, "submit", note, null, assignee.Id, now), null);
    }

    private static IEnumerable<CandidateWorkflowInstance> OwnInstances(CandidateReadSnapshot snapshot, CandidateContext candidate)
    {
        // Business ids come from this snapshot's registrations and results plus the profile id.
        // The type filter keeps other workflow kinds out even when an id coincides.
        var ids = snapshot.Registrations.Select(item => item.Id).Concat(snapshot.Results.Select(item => item.Id)).Append(Text(candidate.Profile["id"])).ToHashSet(StringComparer.Ordinal);
        return snapshot.WorkflowInstances.Where(item => item.BusinessType is "profile_change" or "registration_review" or "score_appeal" && ids.Contains(item.BusinessId));
    }

    private static JsonObject WorkflowJson(CandidateReadSnapshot snapshot, CandidateWorkflowInstance instance, CandidateWorkflowAction? added = null)
    {
        var workflow = snapshot.Workflows.FirstOrDefault(item => item.Id == instance.WorkflowId);
        var step = workflow?.Steps.FirstOrDefault(item => item.Position == instance.CurrentStep);
        // A just-started action is not in the snapshot yet, so it is appended here to show the
        // submit step in the response.
        var actions = snapshot.WorkflowActions.Where(item => item.InstanceId == instance.Id).Concat(added is null ? [] : [added]);
        return new JsonObject
        {
            ["id"] = instance.Id, ["businessType"] = instance.BusinessType, ["businessId"] = instance.BusinessId, ["status"] = instance.Status,
            ["currentStep"] = instance.CurrentStep, ["workflowName"] = workflow?.Name ?? "", ["currentStepName"] = step?.Name ?? "",
            ["assigneeName"] = instance.AssigneeId is not null && snapshot.Users.TryGetValue(instance.AssigneeId, out var assignee) ? assignee.DisplayName : null,
            ["createdAt"] = instance.CreatedAt, ["completedAt"] = instance.CompletedAt,
            ["actions"] = new JsonArray([.. actions.Select(item => (JsonNode)new JsonObject { ["action"] = item.Action, ["note"] = item.Note, ["createdAt"] = item.CreatedAt })])
        };
    }

    private static JsonObject RegistrationJson(CandidateRegistration registration, CandidateExam? exam)
    {
        // subjectIds below lists every stored id, but subjects and the amount include only ids the
        // exam still defines.
        var subjects = (exam?.Subjects ?? []).Where(item => registration.SubjectIds.Contains(item.Id)).ToArray();
        return new JsonObject
        {
            ["id"] = registration.Id, ["examId"] = registration.ExamId, ["examName"] = exam?.Name ?? "", ["status"] = registration.Status,
            ["paymentStatus"] = registration.PaymentStatus, ["registrationNumber"] = registration.RegistrationNumber, ["reviewNote"] = registration.ReviewNote,
            ["createdAt"] = registration.CreatedAt, ["subjectIds"] = new JsonArray([.. registration.SubjectIds.Select(id => (JsonNode)id)]),
            ["subjects"] = new JsonArray([.. subjects.Select(item => (JsonNode)SubjectJson(item))]),
            ["amountDue"] = Math.Round(subjects.Sum(item => item.Fee), 2, MidpointRounding.AwayFromZero)
        };
    }

    private static JsonObject ExamJson(CandidateExam exam) => new()
    {
        ["id"] = exam.Id, ["code"] = exam.Code, ["name"] = exam.Name, ["description"] = exam.Description,
        ["registrationStart"] = exam.RegistrationStart, ["registrationEnd"] = exam.RegistrationEnd, ["examStart"] = exam.ExamStart, ["examEnd"] = exam.ExamEnd,
        ["admitDownloadStart"] = exam.AdmitDownloadStart, ["admitDownloadEnd"] = exam.AdmitDownloadEnd, ["location"] = exam.Location,
        ["subjects"] = new JsonArray([.. exam.Subjects.Select(item => (JsonNode)SubjectJson(item))])
    };

    private static JsonObject SubjectJson(CandidateSubject subject) => new()
    {
        ["id"] = subject.Id, ["name"] = subject.Name, ["date"] = subject.Date, ["start"] = subject.Start, ["end"] = subject.End,
        ["fee"] = subject.Fee, ["fullScore"] = subject.FullScore
    };

    private static JsonObject RecordJson(CandidateAdmissionRecord record) => new()
    {
        ["id"] = record.Id, ["kind"] = record.Kind, ["examId"] = record.ExamId, ["schoolId"] = record.SchoolId, ["status"] = record.Status,
        ["payload"] = record.Payload.DeepClone(), ["createdAt"] = record.CreatedAt, ["updatedAt"] = record.UpdatedAt
    };

    private static JsonObject UserJson(AuthenticationUser user) => new()
    {
        ["id"] = user.Id, ["username"] = user.Username, ["candidateNumber"] = user.CandidateNumber, ["displayName"] = user.DisplayName,
        ["mustChangePassword"] = user.MustChangePassword
    };

    /// <summary>"upcoming" before the registration start, "closed" after its end, else "open".</summary>
    private static string RegistrationState(CandidateExam exam, DateTimeOffset now) =>
        TryDate(exam.RegistrationStart, out var start) && now < start ? "upcoming"
        : TryDate(exam.RegistrationEnd, out var end) && now > end ? "closed" : "open";

    /// <summary>
    /// Both bounds are inclusive, and a missing or unparseable bound leaves that side open.
    /// </summary>
    private static bool AdmitCardOpen(CandidateExam exam, DateTimeOffset now) =>
        !(TryDate(exam.AdmitDownloadStart, out var start) && now < start) && !(TryDate(exam.AdmitDownloadEnd, out var end) && now > end);

    /// <summary>
    /// An empty base URL gives an empty link. Otherwise the code is escaped and appended with
    /// "&amp;" when the base already has a query, so "/verify?lang=en" becomes
    /// "/verify?lang=en&amp;code=…".
    /// </summary>
    private static string VerificationUrl(string baseUrl, string code) =>
        baseUrl.Length == 0 ? "" : baseUrl + (baseUrl.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code);

    private static CandidateDocumentResult DocumentError(int status, string message, string fileName) =>
        new(status, null, fileName, new JsonObject { ["ok"] = false, ["message"] = message });
    private static CandidateEndpointResult Success(JsonObject body) => new(200, body);
    private static CandidateEndpointResult Error(int status, string message) => new(status, new JsonObject { ["ok"] = false, ["message"] = message });
    /// <summary>
    /// Trimming happens before the cut, so surrounding spaces do not use up the limit: "  abc "
    /// with a maximum of 2 gives "ab".
    /// </summary>
    private static string Clean(string value, int maximum) { var clean = value.Trim(); return clean[..Math.Min(clean.Length, maximum)]; }
    /// <summary>
    /// A JSON boolean is taken as is. Any other value is true when its text is non-empty and is
    /// neither "0" nor "false". The comparison is case-sensitive. A null node or an object or array
    /// is false.
    /// </summary>
    private static bool JsBoolean(JsonNode? node) => node is JsonValue value && (value.TryGetValue<bool>(out var flag) ? flag : Text(value) is { Length: > 0 } text && text != "0" && text != "false");
    /// <summary>
    /// Anything that is not a plain invariant integer, such as "2.5" or an empty node, yields the
    /// fallback.
    /// </summary>
    private static int Integer(JsonNode? node, int fallback) => int.TryParse(Text(node), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    /// <summary>
    /// Text without an offset is read as UTC. An empty or unparseable value returns false, which
    /// callers treat as no bound.
    /// </summary>
    private static bool TryDate(string value, out DateTimeOffset result) => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out result);
    /// <summary>
    /// The fixed width with milliseconds and a trailing Z is what lets CreatedAt and UpdatedAt be
    /// sorted with ordinal string comparison elsewhere in this class.
    /// </summary>
    private static string NowIso() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    /// <summary>
    /// Ids are the prefix, the Unix time in milliseconds as lowercase hex, and 8 lowercase hex
    /// characters from 4 random bytes. Two ids collide only if both share a millisecond and the
    /// random part.
    /// </summary>
    private static string Uid(string prefix) => $"{prefix}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString("x", CultureInfo.InvariantCulture)}_{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4))}";
}
