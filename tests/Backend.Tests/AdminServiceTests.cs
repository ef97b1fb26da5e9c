using System.Text.Json.Nodes;
using Brilelin.Application.Administration;

namespace Backend.Tests;

/// <summary>
/// One BackendFixture is shared by every test in this class, so rows written by one test stay
/// visible to the others; each test logs in as a different school's admin.
/// </summary>
public class AdminServiceTests(BackendFixture backend) : IClassFixture<BackendFixture>
{
    private static readonly CancellationToken None = CancellationToken.None;

    private Task<AdminEndpointResult> Call<TService>(Func<TService, Task<AdminEndpointResult>> call) where TService : notnull => backend.Call(call);

    [Fact]
    public async Task ReadServiceAnswersWithinTheAdminsScope()
    {
        var super = await backend.LoginAsync("admin");
        var school = await backend.LoginAsync("hz02admin");
        Assert.Equal("super", BackendFixture.Text((await Call<IAdminReadService>(service => service.GetContextAsync(super, None))).Body["admin"]!["adminLevel"]));
        Assert.Equal(200, (await Call<IAdminReadService>(service => service.GetDashboardAsync(super, None))).StatusCode);
        Assert.Contains((await Call<IAdminReadService>(service => service.GetSchoolsAsync(super, None))).Body["schools"]!.AsArray(), item => BackendFixture.Text(item!["id"]) == "school_hz10");
        Assert.Contains((await Call<IAdminReadService>(service => service.GetExamsAsync(super, None))).Body["exams"]!.AsArray(), item => BackendFixture.Text(item!["id"]) == "exam_demo_2027");
        Assert.Equal(403, (await Call<IAdminReadService>(service => service.GetSchoolsAsync(school, None))).StatusCode);
        var admins = (await Call<IAdminReadService>(service => service.GetAdminsAsync(school, None))).Body["admins"]!.AsArray();
        // hz02admin belongs to school_hz2, so every admin it can list must carry that school id.
        Assert.All(admins, item => Assert.Equal("school_hz2", BackendFixture.Text(item!["schoolId"])));
        // An empty token is unauthenticated (401), not out of scope (403).
        Assert.Equal(401, (await Call<IAdminReadService>(service => service.GetDashboardAsync("", None))).StatusCode);
    }

    [Fact]
    public async Task OrganizationWritesFollowTheScopeRules()
    {
        var super = await backend.LoginAsync("admin");
        var school = await backend.LoginAsync("hz05admin");
        // A school without a name is rejected before anything is stored.
        Assert.Equal(400, (await Call<IAdminOrganizationService>(service => service.CreateSchoolAsync(super, new JsonObject { ["code"] = "HZ99" }, None))).StatusCode);
        // Even a valid body is refused to a school admin; only super creates schools.
        Assert.Equal(403, (await Call<IAdminOrganizationService>(service => service.CreateSchoolAsync(school, new JsonObject { ["name"] = "越权学校", ["code"] = "HZ98" }, None))).StatusCode);
        Assert.Equal(201, (await Call<IAdminOrganizationService>(service => service.CreateSchoolAsync(super, new JsonObject { ["name"] = "新学校", ["code"] = "HZ99" }, None))).StatusCode);
        // Exactly one HZ99 row: the rejected attempt with the same code wrote nothing.
        Assert.Equal(1, backend.Scalar("SELECT COUNT(*) FROM schools WHERE code = 'HZ99'"));

        // Super has no school of its own, so it cannot create a class; the school admin below can.
        Assert.Equal(403, (await Call<IAdminOrganizationService>(service => service.CreateClassAsync(super, new JsonObject { ["name"] = "九年级（9）班", ["grade"] = "九年级" }, None))).StatusCode);
        var createdClass = await Call<IAdminOrganizationService>(service => service.CreateClassAsync(school, new JsonObject { ["name"] = "九年级（9）班", ["grade"] = "九年级" }, None));
        Assert.Equal(201, createdClass.StatusCode);
        var classId = BackendFixture.Text(createdClass.Body["schoolClass"]!["id"]);

        var body = new JsonObject { ["username"] = "hz05c9", ["displayName"] = "九班班主任", ["password"] = "short", ["classId"] = classId };
        // "short" (5 characters) fails and "long-enough" (11) passes, so the minimum length lies
        // between them.
        Assert.Equal(400, (await Call<IAdminOrganizationService>(service => service.CreateAdminAsync(school, body, None))).StatusCode);
        body["password"] = "long-enough";
        var createdAdmin = await Call<IAdminOrganizationService>(service => service.CreateAdminAsync(school, body, None));
        Assert.Equal(201, createdAdmin.StatusCode);
        // An admin created with a classId becomes a class admin in the creator's school
        // (school_hz5).
        Assert.Equal(1, backend.Scalar($"SELECT COUNT(*) FROM users WHERE username = 'hz05c9' AND admin_level = 'class' AND school_id = 'school_hz5' AND class_id = '{classId}'"));
        var adminId = BackendFixture.Text(createdAdmin.Body["admin"]!["id"]);
        var other = await backend.LoginAsync("hz06admin");
        // An admin outside the caller's school answers 404, not 403.
        Assert.Equal(404, (await Call<IAdminOrganizationService>(service => service.ResetAdminPasswordAsync(other, adminId, None))).StatusCode);
        var reset = await Call<IAdminOrganizationService>(service => service.ResetAdminPasswordAsync(school, adminId, None));
        // The temporary password from the reset must let the new admin log in.
        await backend.LoginAsync("hz05c9", BackendFixture.Text(reset.Body["temporaryPassword"]));
        Assert.Equal(403, (await Call<IAdminOrganizationService>(service => service.UpdateSelfRegistrationAsync(school, new JsonObject { ["enabled"] = true }, None))).StatusCode);
    }

    [Fact]
    public async Task NumberRulesAndWorkflowsAreSuperOnly()
    {
        var super = await backend.LoginAsync("admin");
        var school = await backend.LoginAsync("hz07admin");
        Assert.Equal(403, (await Call<IAdminConfigurationService>(service => service.GetNumberRulesAsync(school, None))).StatusCode);
        var noSequence = new JsonObject { ["name"] = "无流水", ["segments"] = new JsonArray(new JsonObject { ["type"] = "year" }) };
        // A rule whose segments hold no sequence segment is rejected.
        Assert.Equal(400, (await Call<IAdminConfigurationService>(service => service.SaveNumberRuleAsync(super, noSequence, None))).StatusCode);
        var rule = new JsonObject
        {
            ["name"] = "学校流水", ["separator"] = "-",
            ["segments"] = new JsonArray(new JsonObject { ["type"] = "school_code" }, new JsonObject { ["type"] = "sequence", ["width"] = 5 })
        };
        Assert.Equal(200, (await Call<IAdminConfigurationService>(service => service.SaveNumberRuleAsync(super, rule, None))).StatusCode);
        Assert.Equal(1, backend.Scalar("SELECT COUNT(*) FROM number_rules WHERE active = 1 AND name = '学校流水'"));
        // Two rules: one that existed before plus the one saved above; the rejected rule added
        // none.
        Assert.Equal(2, (await Call<IAdminConfigurationService>(service => service.GetNumberRulesAsync(super, None))).Body["rules"]!.AsArray().Count);

        var batchSteps = new JsonObject { ["steps"] = new JsonArray(new JsonObject { ["adminLevel"] = "school" }) };
        Assert.Equal(400, (await Call<IAdminConfigurationService>(service => service.SaveWorkflowAsync(super, "candidate_account_batch", batchSteps, None))).StatusCode);
        var steps = new JsonObject { ["name"] = "考试报名审核", ["steps"] = new JsonArray(new JsonObject { ["adminLevel"] = "super", ["name"] = "终审" }) };
        Assert.Equal(200, (await Call<IAdminConfigurationService>(service => service.SaveWorkflowAsync(super, "registration_review", steps, None))).StatusCode);
        // Saving replaces the steps of workflow_registration, leaving exactly the one step sent.
        Assert.Equal(1, backend.Scalar("SELECT COUNT(*) FROM workflow_steps WHERE workflow_id = 'workflow_registration'"));
        Assert.Equal(5, (await Call<IAdminConfigurationService>(service => service.GetWorkflowsAsync(super, None))).Body["workflows"]!.AsArray().Count);
    }

    [Fact]
    public async Task NoticesAreSanitisedAndPublishedOrWithdrawn()
    {
        var super = await backend.LoginAsync("admin");
        var school = await backend.LoginAsync("hz08admin");
        var body = new JsonObject { ["title"] = "草稿通知", ["status"] = "draft", ["content"] = "<p>正文<img src=x onerror=alert(1)><script>alert(2)</script></p>" };
        Assert.Equal(403, (await Call<IAdminNoticeService>(service => service.CreateAsync(school, body, None))).StatusCode);
        Assert.Equal(400, (await Call<IAdminNoticeService>(service => service.CreateAsync(super, new JsonObject { ["title"] = "空" }, None))).StatusCode);
        var created = await Call<IAdminNoticeService>(service => service.CreateAsync(super, body, None));
        Assert.Equal(201, created.StatusCode);
        var id = BackendFixture.Text(created.Body["notice"]!["id"]);
        var content = BackendFixture.Text(created.Body["notice"]!["content"]);
        // The script tag and the onerror attribute must both be stripped from the stored content.
        Assert.DoesNotContain("script", content);
        Assert.DoesNotContain("onerror", content);
        // A notice created as a draft is not published.
        Assert.Equal(0, backend.Scalar($"SELECT COUNT(*) FROM notices WHERE id = '{id}' AND status = 'published'"));
        Assert.Equal(200, (await Call<IAdminNoticeService>(service => service.UpdateAsync(super, id, new JsonObject { ["status"] = "published" }, None))).StatusCode);
        // Publishing through an update also sets publish_at.
        Assert.Equal(1, backend.Scalar($"SELECT COUNT(*) FROM notices WHERE id = '{id}' AND status = 'published' AND publish_at IS NOT NULL"));
        Assert.Equal(404, (await Call<IAdminNoticeService>(service => service.UpdateAsync(super, "notice_missing", new JsonObject(), None))).StatusCode);
        var listed = await Call<IAdminNoticeService>(service => service.ListAsync(super, None));
        Assert.Contains(listed.Body["notices"]!.AsArray(), item => BackendFixture.Text(item!["id"]) == id);
        Assert.Equal(2, listed.Body["publications"]!.AsArray().Count);
    }

    [Fact]
    public async Task ExamsAndSubjectsAreCreatedUpdatedAndArchived()
    {
        var super = await backend.LoginAsync("admin");
        var body = new JsonObject { ["name"] = "期中考试", ["registrationStart"] = "2027-01-01", ["registrationEnd"] = "2027-01-31", ["examStart"] = "2027-03-01", ["examEnd"] = "2027-03-02",
            ["passPolicy"] = "none", ["subjects"] = new JsonArray(new JsonObject { ["name"] = "语文", ["fullScore"] = 100 }) };
        // An exam without its dates is rejected.
        Assert.Equal(400, (await Call<IAdminExamManagementService>(service => service.CreateAsync(super, new JsonObject { ["name"] = "缺日期" }, None))).StatusCode);
        var created = await Call<IAdminExamManagementService>(service => service.CreateAsync(super, body, None));
        Assert.Equal(201, created.StatusCode);
        var id = BackendFixture.Text(created.Body["exam"]!["id"]);
        var update = new JsonObject { ["subjects"] = new JsonArray(new JsonObject { ["name"] = "语文", ["fullScore"] = 100 }, new JsonObject { ["name"] = "数学", ["fullScore"] = 100 }) };
        Assert.Equal(200, (await Call<IAdminExamManagementService>(service => service.UpdateAsync(super, id, update, None))).StatusCode);
        // Two rows, not three: an update replaces the subject list instead of adding to it.
        Assert.Equal(2, backend.Scalar($"SELECT COUNT(*) FROM exam_subjects WHERE exam_id = '{id}'"));
        Assert.Equal(200, (await Call<IAdminExamManagementService>(service => service.ArchiveAsync(super, id, None))).StatusCode);
        Assert.Equal(1, backend.Scalar($"SELECT COUNT(*) FROM exams WHERE id = '{id}' AND archived_at IS NOT NULL"));
        // An archived exam can no longer be changed (409).
        Assert.Equal(409, (await Call<IAdminExamManagementService>(service => service.UpdateAsync(super, id, new JsonObject { ["name"] = "改名" }, None))).StatusCode);
    }

    [Fact]
    public async Task AnAccountBatchIsSubmittedBySchoolAndApprovedBySuper()
    {
        var super = await backend.LoginAsync("admin");
        var school = await backend.LoginAsync("hz09admin");
        var body = new JsonObject { ["quotas"] = new JsonArray(new JsonObject { ["classId"] = "class_hz9_1", ["count"] = 0 }) };
        // A quota of zero accounts is rejected.
        Assert.Equal(400, (await Call<IAdminAccountBatchService>(service => service.SubmitAsync(school, body, None))).StatusCode);
        // Only a school admin submits a batch; super reviews it.
        Assert.Equal(403, (await Call<IAdminAccountBatchService>(service => service.SubmitAsync(super, body, None))).StatusCode);
        body["quotas"]![0]!["count"] = 3;
        var submitted = await Call<IAdminAccountBatchService>(service => service.SubmitAsync(school, body, None));
        // 202: the batch waits for review, and no accounts exist yet.
        Assert.Equal(202, submitted.StatusCode);
        var batchId = BackendFixture.Text(submitted.Body["batch"]!["id"]);
        Assert.Equal(200, (await Call<IAdminAccountBatchService>(service => service.ReviewAsync(super, batchId, new JsonObject { ["status"] = "approved" }, None))).StatusCode);
        // Approval creates one account per quota slot, here 3, each in the quota's class, with the
        // item's candidate number, and forced to change its password.
        Assert.Equal(3, backend.Scalar($"""
            SELECT COUNT(*) FROM candidate_account_batch_items item JOIN users account ON account.id = item.user_id
            WHERE item.batch_id = '{batchId}' AND account.candidate_number = item.candidate_number AND account.must_change_password = 1 AND account.class_id = 'class_hz9_1'
            """));
        // A batch that has been reviewed is not found for a second review.
        Assert.Equal(404, (await Call<IAdminAccountBatchService>(service => service.ReviewAsync(super, batchId, new JsonObject { ["status"] = "approved" }, None))).StatusCode);
    }
}
