using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Application.Candidate;
using Brilelin.Application.Public;

namespace Backend.Tests;

/// <summary>
/// The fixture and its seeded data are shared across the class. Each test that writes uses its own
/// candidate account, so the writes do not collide.
/// </summary>
public class CandidateServiceTests(BackendFixture backend) : IClassFixture<BackendFixture>
{
    private static readonly CancellationToken None = CancellationToken.None;

    private Task<CandidateEndpointResult> Candidate(Func<ICandidateService, Task<CandidateEndpointResult>> call) => backend.Call(call);

    [Fact]
    public async Task WithoutAValidCandidateSessionTheCallIsRefused()
    {
        // A string that is no session at all gets 401.
        Assert.Equal(401, (await Candidate(service => service.GetDashboardAsync("not-a-session", None))).StatusCode);
        var admin = await backend.LoginAsync("admin");
        // A valid session that is not a candidate's gets 403 rather than 401.
        Assert.Equal(403, (await Candidate(service => service.GetProfileAsync(admin, None))).StatusCode);
    }

    [Fact]
    public async Task DashboardCountsTheCandidatesOwnRecords()
    {
        var token = await backend.LoginAsync("2026-HZ01-M-0001");
        var result = await Candidate(service => service.GetDashboardAsync(token, None));
        Assert.Equal(200, result.StatusCode);
        Assert.Equal(1, result.Body["stats"]!["registrations"]!.GetValue<int>());
        // These counts come from the seeded data for this candidate: one registration and nine
        // published results.
        Assert.Equal(9, result.Body["stats"]!["publishedResults"]!.GetValue<int>());
    }

    [Fact]
    public async Task NoticesHoldThePublishedNotices()
    {
        var admin = await backend.LoginAsync("admin");
        await backend.Call<IAdminNoticeService, AdminEndpointResult>(service => service.CreateAsync(admin, new JsonObject { ["title"] = "考前须知", ["content"] = "<p>请携带身份证</p>" }, None));
        var token = await backend.LoginAsync("2026-HZ01-F-0001");
        var result = await Candidate(service => service.GetNoticesAsync(token, None));
        Assert.Contains(result.Body["notices"]!.AsArray(), item => BackendFixture.Text(item!["title"]) == "考前须知");
    }

    [Fact]
    public async Task ProfileIsTheCandidatesOwn()
    {
        var token = await backend.LoginAsync("2026-HZ01-M-0002");
        var result = await Candidate(service => service.GetProfileAsync(token, None));
        // In the seed, this username belongs to usr_bulk_0003.
        Assert.Equal("usr_bulk_0003", BackendFixture.Text(result.Body["profile"]!["userId"]));
        Assert.Equal("approved", BackendFixture.Text(result.Body["profile"]!["status"]));
    }

    [Fact]
    public async Task UpdatingTheProfileOpensTheProfileChangeWorkflow()
    {
        var token = await backend.LoginAsync("2026-HZ01-M-0003");
        var body = new JsonObject { ["phone"] = "13700000000", ["provinceCode"] = "330000", ["cityCode"] = "330100", ["districtCode"] = "330999" };
        // District code 330999 is refused with 400, while 330106 below resolves to 西湖区.
        Assert.Equal(400, (await Candidate(service => service.UpdateProfileAsync(token, body, None))).StatusCode);
        body["districtCode"] = "330106";
        var result = await Candidate(service => service.UpdateProfileAsync(token, body, None));
        Assert.Equal(200, result.StatusCode);
        // The change is not applied directly. The profile turns pending, and a workflow goes to
        // the school admin.
        Assert.Equal("pending", BackendFixture.Text(result.Body["profile"]!["status"]));
        Assert.Equal("西湖区", BackendFixture.Text(result.Body["profile"]!["districtName"]));
        Assert.Equal(1, backend.Scalar("SELECT COUNT(*) FROM workflow_instances WHERE business_type = 'profile_change' AND status = 'pending' AND assignee_id = 'usr_school_hz1'"));
        // A second change while one is pending is refused with 409.
        Assert.Equal(409, (await Candidate(service => service.UpdateProfileAsync(token, body, None))).StatusCode);
    }

    [Fact]
    public async Task ExamsListThePublishedExams()
    {
        var token = await backend.LoginAsync("2026-HZ02-M-0001");
        var exams = (await Candidate(service => service.GetExamsAsync(token, None))).Body["exams"]!.AsArray();
        var demo = Assert.Single(exams, item => BackendFixture.Text(item!["id"]) == "exam_demo_2026");
        Assert.True(demo!["registered"]!.GetValue<bool>());
        // The seeded demo exam carries nine subjects.
        Assert.Equal(9, demo["subjects"]!.AsArray().Count);
    }

    [Fact]
    public async Task RegistrationsListTheCandidatesRegistrations()
    {
        var token = await backend.LoginAsync("2026-HZ02-F-0001");
        var registration = Assert.Single((await Candidate(service => service.GetRegistrationsAsync(token, None))).Body["registrations"]!.AsArray());
        Assert.Equal("approved", BackendFixture.Text(registration!["status"]));
        Assert.Equal(180, registration["amountDue"]!.GetValue<double>());
    }

    [Fact]
    public async Task ARegistrationGoesThroughReviewAndItsAdmitCardDownloads()
    {
        var admin = await backend.LoginAsync("admin");
        var exam = await backend.CreateOpenExamAsync(admin, "T-REG");
        var subjects = exam["subjects"]!.AsArray().Select(item => (JsonNode)BackendFixture.Text(item!["id"])).ToArray();
        var token = await backend.LoginAsync("2026-HZ03-M-0001");
        var body = new JsonObject { ["examId"] = BackendFixture.Text(exam["id"]), ["subjectIds"] = new JsonArray("nope") };
        // An unknown subject id is refused with 400 before anything is created.
        Assert.Equal(400, (await Candidate(service => service.CreateRegistrationAsync(token, body, None))).StatusCode);
        body["subjectIds"] = new JsonArray(subjects);
        var created = await Candidate(service => service.CreateRegistrationAsync(token, body, None));
        Assert.Equal(201, created.StatusCode);
        // Registering the same candidate for the same exam again gets 409.
        Assert.Equal(409, (await Candidate(service => service.CreateRegistrationAsync(token, body, None))).StatusCode);
        var registrationId = BackendFixture.Text(created.Body["registration"]!["id"]);

        var listed = await backend.Call<IAdminOperationalReadService, AdminEndpointResult>(service => service.GetRegistrationsAsync(admin, None));
        Assert.Contains(listed.Body["registrations"]!.AsArray(), item => BackendFixture.Text(item!["id"]) == registrationId);
        var school = await backend.LoginAsync("hz03admin");
        var approve = new JsonObject { ["status"] = "approved" };
        // The school admin reviews first, then the super admin. Both reviews succeed.
        Assert.Equal(200, (await backend.Call<IAdminRegistrationManagementService, AdminEndpointResult>(service => service.ReviewAsync(school, registrationId, approve, None))).StatusCode);
        Assert.Equal(200, (await backend.Call<IAdminRegistrationManagementService, AdminEndpointResult>(service => service.ReviewAsync(admin, registrationId, approve, None))).StatusCode);
        // The registration is approved but no seat has been arranged yet, so the admit card is
        // refused with 409.
        Assert.Equal(409, (await backend.Call<ICandidateService, CandidateDocumentResult>(service => service.GetAdmitCardAsync(token, registrationId, None))).StatusCode);

        // This gives school_hz3 one active center in district 330106 with one 30-seat room,
        // numbered 1 to 30, so the arrangement has seats to assign.
        TempFolder.Scalar(backend.DatabasePath, """
            INSERT INTO test_centers (id, school_id, code, name, province_code, province_name, city_code, city_name, district_code, district_name, address, status, updated_at)
            VALUES ('center_t', 'school_hz3', 'HZ03-C01', '第三考点', '330000', '浙江省', '330100', '杭州市', '330106', '西湖区', '示范路 3 号', 'active', '2026-01-01');
            INSERT INTO test_rooms (id, center_id, code, name, building, floor, capacity, seat_start, seat_end, room_type, status)
            VALUES ('room_t', 'center_t', 'R101', '101 教室', '一号楼', '1F', 30, 1, 30, 'standard', 'active');
            SELECT 1
            """);
        var arranged = await backend.Call<IAdminArrangementService, AdminEndpointResult>(service => service.ApplyAsync(admin, BackendFixture.Text(exam["id"]), new JsonObject { ["numberRuleId"] = "admit_rule_district_room_seat", ["seed"] = "t" }, None));
        Assert.Equal(200, arranged.StatusCode);
        var card = await backend.Call<ICandidateService, CandidateDocumentResult>(service => service.GetAdmitCardAsync(token, registrationId, None));
        Assert.Equal(200, card.StatusCode);
        Assert.Contains("33010600101", card.Content);
    }

    [Fact]
    public async Task ResultsCarryAScoreReportCodeThatVerifies()
    {
        var token = await backend.LoginAsync("2026-HZ04-M-0001");
        // The .invalid domain never resolves, so only the text of the URL is checked.
        var report = Assert.Single((await Candidate(service => service.GetResultsAsync(token, "https://exam.invalid/verify", None))).Body["reports"]!.AsArray())!;
        Assert.Equal(9, report["results"]!.AsArray().Count);
        var code = BackendFixture.Text(report["verificationCode"]);
        Assert.StartsWith("SR-", code);
        Assert.EndsWith("?code=" + code, BackendFixture.Text(report["verificationUrl"]));
        var verified = await backend.Call<IPublicQueryService, JsonObject?>(service => service.VerifyDocumentAsync(code, None));
        Assert.Equal("score_report", BackendFixture.Text(verified!["type"]));
        // Flipping the last character gives a code one character away, for example "...0" to
        // "...1" and anything else to "0". That code must not verify.
        Assert.Null(await backend.Call<IPublicQueryService, JsonObject?>(service => service.VerifyDocumentAsync(code[..^1] + (code[^1] == '0' ? '1' : '0'), None)));
    }

    [Fact]
    public async Task AScoreAppealGoesToTheClassAdmin()
    {
        var token = await backend.LoginAsync("2026-HZ05-M-0001");
        // An empty body, with no reason, is refused with 400.
        Assert.Equal(400, (await Candidate(service => service.CreateScoreAppealAsync(token, "result_0481_2", new JsonObject(), None))).StatusCode);
        var body = new JsonObject { ["reason"] = "数学成绩与估分差距较大" };
        // This result belongs to another candidate and gets 404, not 403.
        Assert.Equal(404, (await Candidate(service => service.CreateScoreAppealAsync(token, "result_0001_2", body, None))).StatusCode);
        Assert.Equal(201, (await Candidate(service => service.CreateScoreAppealAsync(token, "result_0481_2", body, None))).StatusCode);
        Assert.Equal(1, backend.Scalar("SELECT COUNT(*) FROM workflow_instances WHERE business_type = 'score_appeal' AND business_id = 'result_0481_2' AND assignee_id = 'usr_class_hz5_1'"));
        // A second appeal on the same result gets 409.
        Assert.Equal(409, (await Candidate(service => service.CreateScoreAppealAsync(token, "result_0481_2", body, None))).StatusCode);
    }

    [Fact]
    public async Task AdmissionsShowTheSettingPlansAndPreference()
    {
        var token = await backend.LoginAsync("2026-HZ01-M-0001");
        var admission = Assert.Single((await Candidate(service => service.GetAdmissionsAsync(token, "", None))).Body["admissions"]!.AsArray())!;
        Assert.Equal(2, admission["plans"]!.AsArray().Count);
        Assert.Equal("submitted", BackendFixture.Text(admission["preference"]!["status"]));
    }

    [Fact]
    public async Task PreferencesAreSavedForOfferedPlansOnly()
    {
        var token = await backend.LoginAsync("2026-HZ06-F-0001");
        var body = new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["schoolId"] = "school_hz2", ["categoryCode"] = "general" }) };
        // School_hz2 offers no general plan for this candidate, so the choice is refused.
        // School_hz3 is accepted below.
        Assert.Equal(400, (await Candidate(service => service.UpdateAdmissionPreferencesAsync(token, "exam_demo_2026", body, None))).StatusCode);
        body["choices"] = new JsonArray(new JsonObject { ["schoolId"] = "school_hz3", ["categoryCode"] = "general" });
        Assert.Equal(200, (await Candidate(service => service.UpdateAdmissionPreferencesAsync(token, "exam_demo_2026", body, None))).StatusCode);
        // The candidate signing in as 2026-HZ06-F-0001 is usr_bulk_0602 in the seed.
        Assert.Equal(1, backend.Scalar("SELECT COUNT(*) FROM admission_records WHERE kind = 'preference' AND user_id = 'usr_bulk_0602' AND status = 'submitted'"));
    }
}
