using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Application.Public;
using Brilelin.Infrastructure.Security;

namespace Backend.Tests;

/// <summary>
/// Shares one BackendFixture across the class, so notices published by one test remain in the data
/// seen by the others.
/// </summary>
public class PublicQueryServiceTests(BackendFixture backend) : IClassFixture<BackendFixture>
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// The body carries an onclick attribute and a script element, so reading it back publicly
    /// shows whether the markup was sanitised. Creation must return 201.
    /// </summary>
    private async Task<string> PublishAsync(string admin, string title)
    {
        var created = await backend.Call<IAdminNoticeService, AdminEndpointResult>(service => service.CreateAsync(admin,
            new JsonObject { ["title"] = title, ["content"] = "<p onclick=\"x()\">正文<script>bad()</script></p>" }, None));
        Assert.Equal(201, created.StatusCode);
        return BackendFixture.Text(created.Body["notice"]!["id"]);
    }

    private Task<JsonObject> Announcements() => backend.Call<IPublicQueryService, JsonObject>(service => service.GetAnnouncementsAsync(None));

    [Fact]
    public async Task HomeShowsTheOrganizationNoticesAndExams()
    {
        var admin = await backend.LoginAsync("admin");
        await PublishAsync(admin, "首页通知");
        var home = await backend.Call<IPublicQueryService, JsonObject>(service => service.GetHomeAsync(None));
        Assert.Equal("衡准考试服务中心（演示）", BackendFixture.Text(home["organization"]!["name"]));
        Assert.Contains(home["notices"]!.AsArray(), item => BackendFixture.Text(item!["title"]) == "首页通知");
        Assert.Contains(home["exams"]!.AsArray(), item => BackendFixture.Text(item!["id"]) == "exam_demo_2026");
    }

    [Fact]
    public async Task ANoticeIsPublicOnlyWhilePublished()
    {
        var admin = await backend.LoginAsync("admin");
        var id = await PublishAsync(admin, "单条通知");
        var notice = await backend.Call<IPublicQueryService, JsonObject?>(service => service.GetNoticeAsync(id, None));
        // The public copy of the content must contain no script.
        Assert.DoesNotContain("script", BackendFixture.Text(notice!["notice"]!["content"]));
        await backend.Call<IAdminNoticeService, AdminEndpointResult>(service => service.UpdateAsync(admin, id, new JsonObject { ["status"] = "draft" }, None));
        // A notice set back to draft disappears publicly, returning null exactly like an id that
        // never existed.
        Assert.Null(await backend.Call<IPublicQueryService, JsonObject?>(service => service.GetNoticeAsync(id, None)));
        Assert.Null(await backend.Call<IPublicQueryService, JsonObject?>(service => service.GetNoticeAsync("notice_missing", None)));
    }

    [Fact]
    public async Task AnnouncementsDropAWithdrawnNoticeAndAHiddenPublication()
    {
        var admin = await backend.LoginAsync("admin");
        var id = await PublishAsync(admin, "公告列表通知");
        var listed = await Announcements();
        Assert.Contains(listed["notices"]!.AsArray(), item => BackendFixture.Text(item!["id"]) == id);
        // The announcement list mixes notices with admission plan publications (sourceType
        // "plan").
        Assert.Contains(listed["notices"]!.AsArray(), item => BackendFixture.Text(item!["sourceType"]) == "plan");
        await backend.Call<IAdminNoticeService, AdminEndpointResult>(service => service.UpdateAsync(admin, id, new JsonObject { ["status"] = "draft" }, None));
        var plan = "admission_plan_exam_demo_2026_school_hz1";
        await backend.Call<IAdminNoticeService, AdminEndpointResult>(service => service.UpdatePublicationVisibilityAsync(admin, "plan", plan, new JsonObject { ["publicVisible"] = false }, None));
        var after = await Announcements();
        // Both the drafted notice and the hidden plan must be gone after the two changes.
        Assert.DoesNotContain(after["notices"]!.AsArray(), item => BackendFixture.Text(item!["id"]) == id || BackendFixture.Text(item!["id"]) == plan);
    }

    [Fact]
    public async Task AnAdmissionNoticeCodeVerifiesAndAChangedOneDoesNot()
    {
        // Inserts the admission record directly. The trailing SELECT 1 gives Scalar a result to
        // read.
        backend.Scalar("""
            INSERT INTO admission_records (id, kind, exam_id, user_id, school_id, status, payload_json, created_at, updated_at)
            VALUES ('placement_t', 'placement', 'exam_demo_2026', 'usr_bulk_0005', 'school_hz1', 'final',
              '{"categoryCode":"general","categoryName":"统招","noticeNumber":"AD01-0001"}', '2026-07-20', '2026-07-21');
            SELECT 1
            """);
        // The code is computed from the same values as the inserted record, including the notice
        // number and updated_at.
        var code = await backend.Call<DocumentVerificationCodeService, string>(service => Task.FromResult(
            service.AdmissionNoticeCode("placement_t", "usr_bulk_0005", "school_hz1", "exam_demo_2026", "general", "AD01-0001", "2026-07-21")));
        // Lower-casing the code checks that verification ignores case.
        var verified = await backend.Call<IPublicQueryService, JsonObject?>(service => service.VerifyDocumentAsync(code.ToLowerInvariant(), None));
        Assert.Equal("admission_notice", BackendFixture.Text(verified!["type"]));
        Assert.Equal("AD01-0001", BackendFixture.Text(verified["noticeNumber"]));
        // A well-formed code that matches no record returns null rather than an error.
        Assert.Null(await backend.Call<IPublicQueryService, JsonObject?>(service => service.VerifyDocumentAsync("AN-000000000000000000000000", None)));
    }
}
