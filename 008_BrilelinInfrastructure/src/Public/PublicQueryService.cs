using System.Data.Common;
using System.Globalization;
using System.Text.Json.Nodes;
using Brilelin.Application.Public;
using Brilelin.Infrastructure.Administration;
using Brilelin.Infrastructure.Caching;
using Brilelin.Infrastructure.Candidate;
using Brilelin.Infrastructure.Data;
using Brilelin.Infrastructure.Security;
using static Brilelin.Infrastructure.Administration.AdminJson;

namespace Brilelin.Infrastructure.Public;

/// <summary>
/// The pages that need no sign-in. Published notices and the visible system publications (as
/// AdminPublicationProjector shows them to administrators) are public; drafts and hidden
/// publications are not. Home and announcements are cached in the "public" namespace, which every
/// admin write that changes them clears.
/// </summary>
internal sealed class PublicQueryService(
    IRelationalConnectionFactory connectionFactory,
    IApplicationCache cache,
    IPublicSiteConfiguration site,
    NoticeContentFormatter formatter,
    AdminNoticeRepository notices,
    AdminOperationalSnapshotLoader operationalLoader,
    AdminWorkflowResultSnapshotLoader resultLoader,
    CandidateAdmissionRepository admissionRepository,
    DocumentVerificationCodeService documentCodes) : IPublicQueryService
{
    /// <summary>
    /// Built only when the "public"/"home" entry is absent. Each organization field prefers the
    /// configured value and falls back to the stored row when that value is empty. Email comes only
    /// from branding.
    /// </summary>
    public Task<JsonObject> GetHomeAsync(CancellationToken cancellationToken) =>
        cache.RememberJsonAsync("public", "home", async () =>
        {
            var branding = site.Branding;
            var organization = await OrganizationAsync(cancellationToken);
            var exams = await ExamsAsync(cancellationToken);
            // The notices list holds the first 10 of PublicItemsAsync's order: pinned notices,
            // then other notices, then publications.
            return new JsonObject
            {
                ["ok"] = true,
                ["organization"] = new JsonObject
                {
                    ["name"] = First(branding.Organization.Name, organization.Name),
                    ["code"] = First(branding.Organization.Code, organization.Code),
                    ["phone"] = First(branding.Organization.Phone, organization.Phone),
                    ["address"] = First(branding.Organization.Address, organization.Address),
                    ["email"] = branding.Organization.Email
                },
                ["siteCopy"] = new JsonObject
                {
                    ["heroEyebrow"] = branding.SiteCopy.HeroEyebrow,
                    ["heroTitle"] = branding.SiteCopy.HeroTitle,
                    ["heroHighlight"] = branding.SiteCopy.HeroHighlight,
                    ["heroDescription"] = branding.SiteCopy.HeroDescription,
                    ["footerNotice"] = branding.SiteCopy.FooterNotice
                },
                ["notices"] = new JsonArray([.. (await PublicItemsAsync(cancellationToken)).Take(10)]),
                ["exams"] = new JsonArray([.. exams])
            };
        })!;

    /// <summary>
    /// A notice id that exists but isn't published gives null with no fallback. Only ids unknown as
    /// notices are looked up among the visible publications.
    /// </summary>
    public async Task<JsonObject?> GetNoticeAsync(string id, CancellationToken cancellationToken)
    {
        var notice = await notices.FindAsync(id, cancellationToken);
        if (notice is not null)
            return notice.Status == "published" ? new JsonObject { ["ok"] = true, ["notice"] = NoticeJson(notice, true) } : null;
        var snapshot = await notices.LoadManagementAsync(cancellationToken);
        var publication = AdminPublicationProjector.Build(snapshot)
            .FirstOrDefault(item => Text(item["id"]) == id && item["publicVisible"]?.GetValue<bool>() == true);
        return publication is null ? null : new JsonObject { ["ok"] = true, ["notice"] = publication };
    }

    /// <summary>
    /// Same cache namespace as home, so the admin writes that clear "public" refresh both entries.
    /// </summary>
    public Task<JsonObject> GetAnnouncementsAsync(CancellationToken cancellationToken) =>
        cache.RememberJsonAsync("public", "announcements", async () => new JsonObject
        {
            ["ok"] = true,
            ["notices"] = new JsonArray([.. await PublicItemsAsync(cancellationToken)])
        })!;

    /// <summary>
    /// SR- codes are checked against every registration's published results, AN- codes against
    /// every final admission placement; a code that matches none gives null.
    /// </summary>
    public async Task<JsonObject?> VerifyDocumentAsync(string code, CancellationToken cancellationToken)
    {
        // Surrounding whitespace is dropped before the prefix check and before the code
        // comparison.
        var clean = code.Trim();
        if (clean.StartsWith("SR-", StringComparison.OrdinalIgnoreCase))
        {
            var operational = await operationalLoader.LoadAsync(cancellationToken);
            // Only published results count, keyed ordinally by registration. A registration with
            // none is skipped, so no SR- code can match it.
            var results = (await resultLoader.LoadAsync(cancellationToken)).Where(item => item.Published)
                .GroupBy(item => item.RegistrationId).ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
            foreach (var registration in operational.Registrations)
            {
                if (!results.TryGetValue(registration.Id, out var published)) continue;
                var expected = documentCodes.ScoreReportCode(registration.Id, registration.UserId, registration.ExamId,
                    published.Select(item => new ScoreSignatureItem(item.SubjectId, item.Score, item.PublishedAt, item.UpdatedAt)));
                // Codes aren't looked up directly. Each registration's code is rebuilt and
                // compared until one matches, so the cost grows with the number of registrations.
                if (!DocumentVerificationCodeService.SafeEquals(clean, expected)) continue;
                var exam = operational.Exams.FirstOrDefault(item => item.Id == registration.ExamId);
                var profile = operational.Profiles.FirstOrDefault(item => item.UserId == registration.UserId);
                // The name is masked, e.g. a three-character name keeps its first character
                // followed by two asterisks.
                return new JsonObject
                {
                    ["ok"] = true,
                    ["type"] = "score_report",
                    ["code"] = expected,
                    ["candidateName"] = MaskName(Text(profile?.Data["name"])),
                    ["examName"] = Text(exam?.Data["name"]),
                    ["results"] = new JsonArray([.. published.OrderBy(item => item.SubjectId, StringComparer.Ordinal).Select(item => (JsonNode)new JsonObject
                    {
                        ["subjectName"] = Text(exam?.Subjects.FirstOrDefault(subject => Text(subject["id"]) == item.SubjectId)?["name"]),
                        ["score"] = item.Score
                    })]),
                    ["totalScore"] = published.Sum(item => item.Score)
                };
            }
            // An SR- code that matches nothing ends here; AN- is never tried for it.
            return null;
        }
        // Codes with neither prefix give null before any data is loaded.
        if (!clean.StartsWith("AN-", StringComparison.OrdinalIgnoreCase)) return null;
        var admission = await admissionRepository.LoadAsync(cancellationToken);
        // Only final placement records can match.
        foreach (var placement in admission.Records.Where(item => item.Kind == "placement" && item.Status == "final"))
        {
            // A null UserId or SchoolId enters the code as an empty string.
            var expected = documentCodes.AdmissionNoticeCode(placement.Id, placement.UserId ?? "", placement.SchoolId ?? "", placement.ExamId,
                Text(placement.Payload["categoryCode"]), Text(placement.Payload["noticeNumber"]), placement.UpdatedAt);
            if (!DocumentVerificationCodeService.SafeEquals(clean, expected)) continue;
            // The operational snapshot is loaded only after a match, so failed lookups don't pay
            // for it.
            var operational = await operationalLoader.LoadAsync(cancellationToken);
            var profile = operational.Profiles.FirstOrDefault(item => item.UserId == placement.UserId);
            // schoolName is "" when the placement has no school or the school is not in
            // admission.Schools.
            return new JsonObject
            {
                ["ok"] = true,
                ["type"] = "admission_notice",
                ["code"] = expected,
                ["candidateName"] = MaskName(Text(profile?.Data["name"])),
                ["examName"] = Text(operational.Exams.FirstOrDefault(item => item.Id == placement.ExamId)?.Data["name"]),
                ["schoolName"] = placement.SchoolId is not null && admission.Schools.TryGetValue(placement.SchoolId, out var school) ? school.Name : "",
                ["categoryName"] = Text(placement.Payload["categoryName"]),
                ["noticeNumber"] = Text(placement.Payload["noticeNumber"])
            };
        }
        return null;
    }

    /// <summary>
    /// Published notices (pinned first) followed by the visible system publications, each group
    /// newest first.
    /// </summary>
    private async Task<IReadOnlyList<JsonNode>> PublicItemsAsync(CancellationToken cancellationToken)
    {
        // Dates come from PublishAt, or CreatedAt when it is unset. An unparseable date sorts as
        // MinValue, so its notice goes last within its pinned group.
        var snapshot = await notices.LoadManagementAsync(cancellationToken);
        var published = snapshot.Notices.Where(item => item.Status == "published")
            .OrderByDescending(item => item.Pinned).ThenByDescending(item => ParseDate(item.PublishAt ?? item.CreatedAt))
            .Select(item => (JsonNode)NoticeJson(item, false));
        var publications = AdminPublicationProjector.Build(snapshot)
            .Where(item => item["publicVisible"]?.GetValue<bool>() == true)
            .Select(item => (JsonNode)item);
        // Notices always precede publications, whatever their dates.
        return [.. published, .. publications];
    }

    /// <summary>
    /// Only the single-notice page passes withContent. Lists leave content out.
    /// </summary>
    private JsonObject NoticeJson(AdminNotice item, bool withContent)
    {
        var json = new JsonObject
        {
            ["id"] = item.Id,
            ["noticeId"] = item.Id,
            ["sourceType"] = "notice",
            ["title"] = item.Title,
            ["summary"] = item.Summary,
            ["category"] = item.Category,
            ["pinned"] = item.Pinned,
            ["publishedAt"] = item.PublishAt,
            ["author"] = item.Author
        };
        if (withContent)
        {
            // The stored content is never exposed raw; both forms go through the formatter.
            json["content"] = formatter.Sanitize(item.Content);
            json["contentHtml"] = formatter.ContentHtml(item.Content);
        }
        return json;
    }

    private async Task<(string Name, string Code, string Phone, string Address)> OrganizationAsync(CancellationToken cancellationToken)
    {
        // Only the row with id 1 is read. No row gives four empty strings, and each NULL column
        // gives "".
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT name, code, phone, address FROM organization WHERE id = 1";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken)
            ? (Optional(reader, 0), Optional(reader, 1), Optional(reader, 2), Optional(reader, 3))
            : ("", "", "", "");
    }

    /// <summary>Published, unarchived exams with their subjects, newest exam date first.</summary>
    private async Task<IReadOnlyList<JsonNode>> ExamsAsync(CancellationToken cancellationToken)
    {
        var operational = await operationalLoader.LoadAsync(cancellationToken);
        // examStart is compared as ordinal text, so "newest first" holds only while dates share a
        // sortable format such as yyyy-MM-dd.
        return [.. operational.Exams
            .Where(item => Text(item.Data["status"]) == "published" && item.Data["archivedAt"] is null)
            .OrderByDescending(item => Text(item.Data["examStart"]), StringComparer.Ordinal)
            .Select(item =>
            {
                var json = new JsonObject();
                // Only these keys leave the snapshot. DeepClone is needed because a JsonNode can
                // have only one parent, and adding an attached node throws.
                foreach (var key in new[] { "id", "code", "name", "description", "registrationStart", "registrationEnd", "examStart", "examEnd", "admitDownloadStart", "admitDownloadEnd", "location" })
                    json[key] = item.Data[key]?.DeepClone();
                json["subjects"] = new JsonArray([.. item.Subjects.Select(subject => (JsonNode)new JsonObject
                {
                    ["id"] = subject["id"]?.DeepClone(), ["name"] = subject["name"]?.DeepClone(), ["date"] = subject["date"]?.DeepClone(),
                    ["start"] = subject["start"]?.DeepClone(), ["end"] = subject["end"]?.DeepClone(), ["fee"] = subject["fee"]?.DeepClone()
                })]);
                return (JsonNode)json;
            })];
    }

    private static string Optional(DbDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? "" : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? "";
    private static string First(string configured, string stored) => configured.Length > 0 ? configured : stored;
    private static string MaskName(string name) => name.Length <= 1 ? name : name[0] + new string('*', name.Length - 1);
    /// <summary>
    /// A value without an offset is read as UTC. Invalid text gives MinValue instead of throwing.
    /// </summary>
    private static DateTimeOffset ParseDate(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : DateTimeOffset.MinValue;
}
