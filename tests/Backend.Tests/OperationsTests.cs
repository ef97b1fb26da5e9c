using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Application.Authentication;
using Brilelin.Application.Candidate;

namespace Backend.Tests;

/// <summary>
/// IClassFixture shares one BackendFixture across every test in this class, so database changes
/// made by one test stay visible to the others. Each test therefore works in its own school (hz02
/// to hz07).
/// </summary>
public class OperationsTests(BackendFixture backend) : IClassFixture<BackendFixture>
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Fixes the result type to AdminEndpointResult so callers only name the service type.
    /// </summary>
    private Task<AdminEndpointResult> Call<TService>(Func<TService, Task<AdminEndpointResult>> call) where TService : notnull => backend.Call(call);

    /// <summary>
    /// Request body for a centre with two rooms, the second marked spare. The district code decides
    /// the outcome: 330199 is rejected with 400, and 330105 is accepted and stored under the
    /// district name 拱墅区.
    /// </summary>
    private static JsonObject Center(string code, string district) => new()
    {
        ["code"] = code, ["name"] = "考点 " + code, ["address"] = "考点路 1 号", ["provinceCode"] = "330000", ["cityCode"] = "330100", ["districtCode"] = district,
        ["rooms"] = new JsonArray(new JsonObject { ["code"] = "r1", ["name"] = "101", ["building"] = "A", ["capacity"] = 30 },
            new JsonObject { ["code"] = "r2", ["name"] = "102", ["building"] = "A", ["capacity"] = 30, ["roomType"] = "spare" })
    };

    /// <summary>The candidate submits a profile change, which opens a profile_change workflow at the school step.</summary>
    private async Task<string> SubmitProfileChangeAsync(string candidateNumber)
    {
        var token = await backend.LoginAsync(candidateNumber);
        var result = await backend.Call<ICandidateService, CandidateEndpointResult>(service => service.UpdateProfileAsync(token, new JsonObject { ["phone"] = "13911112222" }, None));
        Assert.Equal(200, result.StatusCode);
        // This id is also the businessId of the workflow instance the change opens, which is how
        // the workflow test finds it in an inbox.
        return BackendFixture.Text(result.Body["profile"]!["id"]);
    }

    [Fact]
    public async Task CentresAreRequestedBySchoolsAndApprovedBySuper()
    {
        var super = await backend.LoginAsync("admin");
        var school = await backend.LoginAsync("hz02admin");
        // An unknown district is rejected with 400 before any change request is stored.
        Assert.Equal(400, (await Call<IAdminCenterService>(service => service.CreateAsync(school, Center("C-X", "330199"), None))).StatusCode);
        // A school admin does not create the centre directly. The 202 carries a pending change
        // request that only the super admin can approve.
        var requested = await Call<IAdminCenterService>(service => service.CreateAsync(school, Center("C-HZ02", "330105"), None));
        Assert.Equal(202, requested.StatusCode);
        var requestId = BackendFixture.Text(requested.Body["changeRequest"]!["id"]);
        // The code clash is found regardless of case: "c-hz02" conflicts with the still-pending
        // "C-HZ02".
        Assert.Equal(409, (await Call<IAdminCenterService>(service => service.CreateAsync(school, Center("c-hz02", "330105"), None))).StatusCode);
        var other = await backend.LoginAsync("hz04admin");
        // An admin of another school may not review this request; only the super admin's review
        // succeeds.
        Assert.Equal(403, (await Call<IAdminCenterService>(service => service.ReviewAsync(other, requestId, new JsonObject { ["status"] = "approved" }, None))).StatusCode);
        Assert.Equal(200, (await Call<IAdminCenterService>(service => service.ReviewAsync(super, requestId, new JsonObject { ["status"] = "approved" }, None))).StatusCode);
        // Approval creates both rooms, including the spare one, and fills the district name from
        // code 330105.
        Assert.Equal(2, backend.Scalar("SELECT COUNT(*) FROM test_rooms room JOIN test_centers center ON center.id = room.center_id WHERE center.code = 'C-HZ02' AND center.district_name = '拱墅区'"));
        var listed = await Call<IAdminCenterService>(service => service.GetAsync(school, None));
        Assert.Contains(listed.Body["centers"]!.AsArray(), item => BackendFixture.Text(item!["code"]) == "C-HZ02");
    }

    [Fact]
    public async Task OperationalListsKeepToTheAdminsScope()
    {
        var super = await backend.LoginAsync("admin");
        var school = await backend.LoginAsync("hz03admin");
        var classAdmin = await backend.LoginAsync("hz03c2");
        // The seed data gives 1200 candidates overall, 120 per school and 30 per class. The three
        // scopes below must return exactly these counts.
        Assert.Equal(1200, (await Call<IAdminOperationalReadService>(service => service.GetCandidatesAsync(super, None))).Body["candidates"]!.AsArray().Count);
        var candidates = (await Call<IAdminOperationalReadService>(service => service.GetCandidatesAsync(school, None))).Body["candidates"]!.AsArray();
        Assert.Equal(120, candidates.Count);
        Assert.Equal(30, (await Call<IAdminOperationalReadService>(service => service.GetCandidatesAsync(classAdmin, None))).Body["candidates"]!.AsArray().Count);
        Assert.Equal(120, (await Call<IAdminOperationalReadService>(service => service.GetRegistrationsAsync(school, None))).Body["registrations"]!.AsArray().Count);
        var payments = await Call<IAdminOperationalReadService>(service => service.GetPaymentsAsync(school, None));
        // The payments list returns its rows under the "registrations" key.
        Assert.Equal(120, payments.Body["registrations"]!.AsArray().Count);
        var candidateToken = await backend.LoginAsync("2026-HZ03-F-0001");
        // A candidate token is refused with 403, not 401: it is authenticated but not an admin.
        Assert.Equal(403, (await Call<IAdminOperationalReadService>(service => service.GetCandidatesAsync(candidateToken, None))).StatusCode);
    }

    [Fact]
    public async Task CandidatesAreArchivedResetAndTheirProfileChangeReviewedStepByStep()
    {
        var super = await backend.LoginAsync("admin");
        var school = await backend.LoginAsync("hz04admin");
        var archive = new JsonObject { ["scopeType"] = "class", ["scopeValue"] = "class_hz4_4", ["archived"] = true };
        // Archiving by class is refused for the super admin here and done by the school admin.
        Assert.Equal(403, (await Call<IAdminCandidateManagementService>(service => service.ArchiveAccountsAsync(super, archive, None))).StatusCode);
        Assert.Equal(30, (await Call<IAdminCandidateManagementService>(service => service.ArchiveAccountsAsync(school, archive, None))).Body["count"]!.GetValue<int>());
        // An archived account cannot log in; 401 comes back even though a password is supplied.
        Assert.Equal(401, (await backend.Call<IAuthenticationService, AuthenticationEndpointResult>(service => service.LoginAsync("2026-HZ04-M-0046", "12345678", None))).StatusCode);
        archive["archived"] = false;
        // Unarchiving the same scope restores the same 30 accounts, so later tests can still log
        // in as these candidates.
        Assert.Equal(30, (await Call<IAdminCandidateManagementService>(service => service.ArchiveAccountsAsync(school, archive, None))).Body["count"]!.GetValue<int>());

        // Password reset is super-only: the school admin gets 403 for the same profile.
        Assert.Equal(403, (await Call<IAdminCandidateManagementService>(service => service.ResetPasswordAsync(school, "profile_0361", None))).StatusCode);
        var reset = await Call<IAdminCandidateManagementService>(service => service.ResetPasswordAsync(super, "profile_0361", None));
        // The temporary password returned by the reset must work at once for this candidate.
        await backend.LoginAsync("2026-HZ04-M-0001", BackendFixture.Text(reset.Body["temporaryPassword"]));

        var profileId = await SubmitProfileChangeAsync("2026-HZ04-F-0001");
        var approve = new JsonObject { ["status"] = "approved" };
        // An unknown status is rejected with 400 before any workflow step changes.
        Assert.Equal(400, (await Call<IAdminCandidateManagementService>(service => service.ReviewProfileAsync(school, profileId, new JsonObject { ["status"] = "maybe" }, None))).StatusCode);
        var other = await backend.LoginAsync("hz05admin");
        Assert.Equal(403, (await Call<IAdminCandidateManagementService>(service => service.ReviewProfileAsync(other, profileId, approve, None))).StatusCode);
        Assert.Equal(200, (await Call<IAdminCandidateManagementService>(service => service.ReviewProfileAsync(school, profileId, approve, None))).StatusCode);
        // After the school step is approved the flow has moved on, so the same school admin gets
        // 403.
        Assert.Equal(403, (await Call<IAdminCandidateManagementService>(service => service.ReviewProfileAsync(school, profileId, approve, None))).StatusCode);
        Assert.Equal(200, (await Call<IAdminCandidateManagementService>(service => service.ReviewProfileAsync(super, profileId, approve, None))).StatusCode);
        // The phone change reaches the profile only after the final, super admin step.
        Assert.Equal(1, backend.Scalar($"SELECT COUNT(*) FROM candidate_profiles WHERE id = '{profileId}' AND status = 'approved' AND phone = '13911112222'"));
        // A flow that has already finished answers a further review with 409.
        Assert.Equal(409, (await Call<IAdminCandidateManagementService>(service => service.ReviewProfileAsync(super, profileId, approve, None))).StatusCode);
    }

    [Fact]
    public async Task RegistrationsAreRejectedOrMarkedPaid()
    {
        var super = await backend.LoginAsync("admin");
        var school = await backend.LoginAsync("hz06admin");
        // This seeded registration answers an empty body with 409, while an unknown status
        // ("refunded") gets 400.
        Assert.Equal(409, (await Call<IAdminRegistrationManagementService>(service => service.UpdatePaymentAsync(school, "registration_0601", new JsonObject(), None))).StatusCode);
        Assert.Equal(400, (await Call<IAdminRegistrationManagementService>(service => service.UpdatePaymentAsync(school, "registration_0601", new JsonObject { ["status"] = "refunded" }, None))).StatusCode);
        Assert.Equal(200, (await Call<IAdminRegistrationManagementService>(service => service.UpdatePaymentAsync(school, "registration_0601", new JsonObject { ["status"] = "unpaid" }, None))).StatusCode);
        // Setting it back to unpaid also clears paid_at.
        Assert.Equal(1, backend.Scalar("SELECT COUNT(*) FROM registrations WHERE id = 'registration_0601' AND payment_status = 'unpaid' AND paid_at IS NULL"));
        var other = await backend.LoginAsync("hz07admin");
        // Outside the admin's school the registration is reported as 404, not 403.
        Assert.Equal(404, (await Call<IAdminRegistrationManagementService>(service => service.UpdatePaymentAsync(other, "registration_0601", new JsonObject(), None))).StatusCode);

        var exam = await backend.CreateOpenExamAsync(super, "T-OPS");
        var candidate = await backend.LoginAsync("2026-HZ06-M-0002");
        var created = await backend.Call<ICandidateService, CandidateEndpointResult>(service => service.CreateRegistrationAsync(candidate,
            new JsonObject { ["examId"] = BackendFixture.Text(exam["id"]), ["subjectIds"] = new JsonArray(BackendFixture.Text(exam["subjects"]![0]!["id"])) }, None));
        var registrationId = BackendFixture.Text(created.Body["registration"]!["id"]);
        // A new registration must be reviewed before payment can change, so this is 409.
        Assert.Equal(409, (await Call<IAdminRegistrationManagementService>(service => service.UpdatePaymentAsync(school, registrationId, new JsonObject(), None))).StatusCode);
        Assert.Equal(200, (await Call<IAdminRegistrationManagementService>(service => service.ReviewAsync(school, registrationId, new JsonObject { ["status"] = "rejected", ["reviewNote"] = "科目有误" }, None))).StatusCode);
        Assert.Equal(1, backend.Scalar($"SELECT COUNT(*) FROM registrations WHERE id = '{registrationId}' AND status = 'rejected' AND review_note = '科目有误'"));
        // Once rejected, a registration cannot be reviewed again (409).
        Assert.Equal(409, (await Call<IAdminRegistrationManagementService>(service => service.ReviewAsync(school, registrationId, new JsonObject { ["status"] = "approved" }, None))).StatusCode);
    }

    [Fact]
    public async Task WorkflowsAreListedTransferredAndSupervised()
    {
        var super = await backend.LoginAsync("admin");
        var profileId = await SubmitProfileChangeAsync("2026-HZ07-M-0001");
        var deputy = await Call<IAdminOrganizationService>(service => service.CreateAdminAsync(super, new JsonObject
            { ["username"] = "hz07deputy", ["displayName"] = "七中副管理员", ["password"] = "long-enough", ["adminLevel"] = "school", ["schoolId"] = "school_hz7" }, None));
        var deputyId = BackendFixture.Text(deputy.Body["admin"]!["id"]);
        var school = await backend.LoginAsync("hz07admin");
        var inbox = (await Call<IAdminWorkflowService>(service => service.GetAsync(school, None))).Body["instances"]!.AsArray();
        var instance = Assert.Single(inbox, item => BackendFixture.Text(item!["businessId"]) == profileId)!;
        var instanceId = BackendFixture.Text(instance["id"]);
        // A transfer is refused with 400 when the assignee is an admin of another school.
        Assert.Equal(400, (await Call<IAdminWorkflowService>(service => service.TransferAsync(school, instanceId, new JsonObject { ["assigneeId"] = "usr_school_hz8" }, None))).StatusCode);
        Assert.Equal(200, (await Call<IAdminWorkflowService>(service => service.TransferAsync(school, instanceId, new JsonObject { ["assigneeId"] = deputyId }, None))).StatusCode);
        // After handing the instance to the deputy, the original school admin is no longer its
        // assignee and gets 403.
        Assert.Equal(403, (await Call<IAdminWorkflowService>(service => service.TransferAsync(school, instanceId, new JsonObject { ["assigneeId"] = "usr_school_hz7" }, None))).StatusCode);
        Assert.Equal(403, (await Call<IAdminWorkflowService>(service => service.SuperviseAsync(school, instanceId, new JsonObject { ["currentStep"] = 2 }, None))).StatusCode);
        // Only the super admin may supervise. Moving to step 2 also reassigns the instance to
        // usr_admin.
        Assert.Equal(200, (await Call<IAdminWorkflowService>(service => service.SuperviseAsync(super, instanceId, new JsonObject { ["currentStep"] = 2 }, None))).StatusCode);
        Assert.Equal(1, backend.Scalar($"SELECT COUNT(*) FROM workflow_instances WHERE id = '{instanceId}' AND current_step = 2 AND assignee_id = 'usr_admin'"));
    }
}
