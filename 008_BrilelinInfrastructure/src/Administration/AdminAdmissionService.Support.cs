/*
 * Provides shared helpers and three endpoints for admission-school accounts. The helpers turn
 * loosely typed JSON values into strings, numbers and booleans. They also map specialty codes to
 * labels, match a candidate profile against a category's specialty, mask identifiers, and build
 * ids, timestamps and endpoint results. Each endpoint first resolves the session to an
 * admission-school user and returns that error unchanged, then loads data, finds the bound school,
 * and answers 403 when there is none. The notice template is kept as one "notification" record per
 * school with status "template", and reporting works from the school's approved "plan" records and
 * their reporting records.
 */
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Candidate;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminAdmissionService : IAdminAdmissionService
{
    /// <summary>
    /// The two codes are joined with a middle dot only when each maps to a known name; if either is
    /// unknown, the fixed fallback label is returned, so a known type under an unknown category
    /// still gets the fallback.
    /// </summary>
    private static string SpecialtyLabel(string category, string type)
    {
        var categoryName = category switch
        {
            "sports" => "体育",
            "arts" => "艺术",
            _ => ""
        };
        var typeName = type switch
        {
            "track_field" => "田径",
            "basketball" => "篮球",
            "football" => "足球",
            "volleyball" => "排球",
            "table_tennis" => "乒乓球",
            "badminton" => "羽毛球",
            "swimming" => "游泳",
            "martial_arts" => "武术",
            "aerobics_cheer" => "健美操与啦啦操",
            "vocal_music" => "声乐",
            "instrumental_music" => "器乐",
            "dance" => "舞蹈",
            "fine_arts" => "美术",
            "calligraphy" => "书法",
            "drama_broadcasting" => "戏剧与播音",
            _ => ""
        };
        return categoryName.Length > 0 && typeName.Length > 0 ? categoryName + "·" + typeName : "普通生";
    }

    /// <summary>
    /// Both codes empty counts as valid. Otherwise the category must be a key of SpecialtyTypes and
    /// the type one of its listed values, compared ordinally so case matters.
    /// </summary>
    private static bool ValidSpecialty(string category, string type)
    {
        if (category.Length == 0 && type.Length == 0) return true;
        return SpecialtyTypes.TryGetValue(category, out var types) && types.Contains(type, StringComparer.Ordinal);
    }

    /// <summary>
    /// A category with no specialtyCategory but a specialtyType found in LegacySpecialties is first
    /// rewritten to the legacy pair. An empty category code after that means no restriction, so
    /// every candidate qualifies; an empty type code accepts any type inside the matching category.
    /// </summary>
    private static bool CandidateEligibleForCategory(JsonObject profile, JsonObject category)
    {
        var categoryCode = Text(category["specialtyCategory"]);
        var typeCode = Text(category["specialtyType"]);
        if (categoryCode.Length == 0 && LegacySpecialties.TryGetValue(typeCode, out var legacy))
        {
            categoryCode = legacy.Category;
            typeCode = legacy.Type;
        }
        if (categoryCode.Length == 0) return true;
        var (candidateCategory, candidateType) = ResolveSpecialty(profile);
        return candidateCategory == categoryCode && (typeCode.Length == 0 || candidateType == typeCode);
    }

    /// <summary>
    /// The profile's own pair wins when it validates and has a category; the empty/empty pair
    /// passes ValidSpecialty but fails the length check, so the legacy array is consulted. The
    /// first specialtyTypes entry found in LegacySpecialties is returned; a missing or non-array
    /// specialtyTypes yields an empty pair.
    /// </summary>
    private static (string Category, string Type) ResolveSpecialty(JsonObject profile)
    {
        var category = Text(profile["specialtyCategory"]);
        var type = Text(profile["specialtyType"]);
        if (ValidSpecialty(category, type) && category.Length > 0) return (category, type);
        var types = profile["specialtyTypes"] as JsonArray ?? [];
        foreach (var node in types)
        {
            if (LegacySpecialties.TryGetValue(Text(node), out var item)) return item;
        }
        return ("", "");
    }

    /// <summary>
    /// Parsed values are shown in the server's local time zone with zh-CN formatting; unparseable
    /// input is returned as given rather than blanked.
    /// </summary>
    private static string SupplementDeadline(string value)
    {
        return TryDate(value, out var parsed)
            ? parsed.ToLocalTime().ToString("yyyy/M/d HH:mm:ss", CultureInfo.GetCultureInfo("zh-CN"))
            : value;
    }

    /// <summary>
    /// Keeps the first and last four characters around a fixed eight stars, so an 18-character id
    /// becomes 4 + 8 + 4 characters; values of 8 characters or fewer become empty instead of partly
    /// shown.
    /// </summary>
    private static string MaskId(string value) =>
        value.Length > 8 ? value[..4] + "********" + value[^4..] : "";

    /// <summary>
    /// Keeps 3 leading and 2 trailing characters and needs more than 5 characters, otherwise
    /// returns empty.
    /// </summary>
    private static string PublicMaskId(string value) =>
        value.Length > 5 ? value[..3] + "***********" + value[^2..] : "";

    /// <summary>
    /// An 11-digit number becomes its first 3 digits, four stars and its last 4; 7 characters or
    /// fewer give empty.
    /// </summary>
    private static string MaskPhone(string value) =>
        value.Length > 7 ? value[..3] + "****" + value[^4..] : "";

    private static string CodePart(string value, string fallback)
    {
        // Null is treated as empty, and after trimming and upper-casing only ASCII letters, digits
        // and hyphens survive, so " ab_12 " becomes "AB12"; if nothing survives the fallback is
        // used.
        var text = new string((value ?? "").Trim().ToUpperInvariant().Where(character => char.IsAsciiLetterOrDigit(character) || character == '-').ToArray());
        return text.Length > 0 ? text : fallback;
    }

    /// <summary>
    /// Produces unpadded URL-safe base64 by swapping the two characters that differ from standard
    /// base64.
    /// </summary>
    private static string Base64Url(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Only a JSON boolean true passes; the string "true" or the number 1 give false, unlike
    /// Boolean below.
    /// </summary>
    private static bool ExactlyTrue(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out bool boolean) && boolean;

    /// <summary>
    /// Looser than ExactlyTrue: a JSON boolean is used as is, a number is true when non-zero, and
    /// any other node with non-empty text counts as true, including the string "false" or an empty
    /// object.
    /// </summary>
    private static bool Boolean(JsonNode? node)
    {
        if (node is null) return false;
        if (node is JsonValue value && value.TryGetValue(out bool boolean)) return boolean;
        if (node is JsonValue number && number.TryGetValue(out double numeric)) return numeric != 0;
        return node.ToString().Length > 0;
    }

    /// <summary>
    /// Reading through Text lets both JSON numbers and numeric strings parse; a decimal such as
    /// "2.5" fails integer parsing and yields the fallback.
    /// </summary>
    private static int Integer(JsonNode? node, int fallback = 0) =>
        int.TryParse(Text(node), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;

    /// <summary>
    /// Any value that fails to parse gives 0, which cannot be told apart from a real zero.
    /// </summary>
    private static double Number(JsonNode? node) =>
        double.TryParse(Text(node), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;

    private static string Text(JsonNode? node)
    {
        // String values come back as raw content without JSON quotes; other nodes use ToString, so
        // numbers become their text and objects their JSON; a null node gives empty.
        return node is JsonValue value && value.TryGetValue(out string? text) ? text : node?.ToString() ?? "";
    }

    private static string Clean(string value, int maximum)
    {
        var text = value.Trim();
        // Trimming happens before truncation so the limit counts content, and the cut is by UTF-16
        // code units.
        return text[..Math.Min(text.Length, maximum)];
    }

    /// <summary>
    /// Inputs without an explicit offset are read as UTC.
    /// </summary>
    private static bool TryDate(string value, out DateTimeOffset parsed) =>
        DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out parsed);

    private static string NowIso() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Ids look like prefix_time_hex, with the millisecond timestamp in base36 and 8 hex characters
    /// from 4 random bytes to separate ids made in the same millisecond.
    /// </summary>
    private static string Uid(string prefix)
    {
        var time = ToBase36(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var random = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));
        return $"{prefix}_{time}_{random}";
    }

    /// <summary>
    /// Digits are filled from the right end of a 16-char buffer, and the do-while makes zero give
    /// "0". Example: 71 gives 71 % 36 = 35 ('z'), then 71 / 36 = 1 ('1'), so "1z".
    /// </summary>
    private static string ToBase36(long value)
    {
        Span<char> digits = stackalloc char[16];
        var index = digits.Length;
        do { digits[--index] = "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(value % 36)]; value /= 36; } while (value > 0);
        return new string(digits[index..]);
    }

    /// <summary>
    /// Every audit entry gets a fresh "log" id and the current UTC time, attributed to the user's
    /// id.
    /// </summary>
    private static AdminAuditEntry Audit(AuthenticationUser user, string action, string detail) =>
        new(Uid("log"), user.Id, action, detail, NowIso());

    private static AdminEndpointResult Success(JsonObject body) => new(200, body);
    private static AdminEndpointResult Created(JsonObject body) => new(201, body);
    /// <summary>
    /// Error bodies carry ok false with the message; the status code travels separately in the
    /// result.
    /// </summary>
    private static AdminEndpointResult Error(int status, string message) =>
        new(status, new JsonObject { ["ok"] = false, ["message"] = message });

    public async Task<AdminEndpointResult> GetAdmissionSchoolNoticeTemplateAsync(string? sessionToken, CancellationToken cancellationToken)
    {
        var context = await ResolveAdmissionSchoolAsync(sessionToken, cancellationToken);
        if (context.Error is not null) return context.Error;
        var data = await LoadAsync(cancellationToken);
        var school = AdmissionSchool(data, context.User);
        if (school is null) return Error(403, "招生学校账号未绑定有效学校");
        var record = Records(data, "notification").FirstOrDefault(item => item.SchoolId == school.Id && item.Status == "template");
        // The stored template is deep-cloned because a JsonNode can have only one parent, so
        // attaching the node held in Payload to the response would throw; with no stored record
        // the default template is used and updatedAt is null.
        var template = record?.Payload["template"]?.DeepClone().AsObject() ?? DefaultNoticeTemplate();
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["school"] = SchoolJson(school),
            ["exams"] = new JsonArray(data.Operational.Exams.Where(item => item.Data["archivedAt"] is null).Select(item => (JsonNode?)item.Data.DeepClone()).ToArray()),
            ["template"] = template,
            ["updatedAt"] = JsonValue.Create(record?.UpdatedAt)
        });
    }

    public async Task<AdminEndpointResult> SaveAdmissionSchoolNoticeTemplateAsync(string? sessionToken, JsonObject body, CancellationToken cancellationToken)
    {
        var context = await ResolveAdmissionSchoolAsync(sessionToken, cancellationToken);
        if (context.Error is not null) return context.Error;
        var user = context.User;
        var data = await LoadAsync(cancellationToken);
        var school = AdmissionSchool(data, user);
        if (school is null) return Error(403, "招生学校账号未绑定有效学校");
        // The requested id is cut to 64 chars, and an unknown id falls back to the first
        // non-archived exam, then any exam, so only an empty exam list stops the save.
        var requestedExamId = Clean(Text(body["examId"]), 64);
        var exam = data.Operational.Exams.FirstOrDefault(item => item.Id == requestedExamId)
            ?? data.Operational.Exams.FirstOrDefault(item => item.Data["archivedAt"] is null)
            ?? data.Operational.Exams.FirstOrDefault();
        if (exam is null) return Error(409, "系统中还没有可关联的考试，暂时无法保存模板");
        // Missing eyebrow or title get defaults, and colors are kept only when ValidColor accepts
        // them, otherwise fixed defaults apply.
        var template = new JsonObject
        {
            ["eyebrow"] = Clean(Text(body["eyebrow"]) is { Length: > 0 } value ? value : "ADMISSION NOTICE", 60),
            ["title"] = Clean(Text(body["title"]) is { Length: > 0 } title ? title : "录 取 通 知 书", 80),
            ["body"] = Clean(Text(body["body"]), 1600),
            ["footer"] = Clean(Text(body["footer"]), 300),
            ["primaryColor"] = ValidColor(Text(body["primaryColor"])) ? Text(body["primaryColor"]) : "#8d2028",
            ["accentColor"] = ValidColor(Text(body["accentColor"])) ? Text(body["accentColor"]) : "#c9a45b"
        };
        // Checked after Clean, so a whitespace-only body is rejected too.
        if (Text(template["body"]).Length == 0) return Error(400, "请填写录取通知书正文");
        var current = Records(data, "notification")
            .FirstOrDefault(item => item.SchoolId == school.Id && item.Status == "template");
        var now = NowIso();
        // Reusing the current id and CreatedAt turns the save into an overwrite of the same
        // record, with only UpdatedAt changing.
        var record = new CandidateAdmissionRecord(
            current?.Id ?? Uid("notice_template"),
            "notification",
            exam.Id,
            null,
            school.Id,
            "template",
            new JsonObject
            {
                ["template"] = template.DeepClone(),
                ["updatedBy"] = user.DisplayName
            },
            current?.CreatedAt ?? now,
            now);
        // The record and its audit entry go to the repository in one call.
        await repository.SaveRecordsAsync([record], Audit(user, "保存录取通知书模板", school.Name), cancellationToken);
        // The response gets the fresh template object itself, while the record received a clone
        // because one node cannot sit in two parents.
        return Success(new JsonObject { ["ok"] = true, ["template"] = template, ["updatedAt"] = now });
    }

    public async Task<AdminEndpointResult> GetAdmissionSchoolReportingAsync(string? sessionToken, CancellationToken cancellationToken)
    {
        var context = await ResolveAdmissionSchoolAsync(sessionToken, cancellationToken);
        if (context.Error is not null) return context.Error;
        var data = await LoadAsync(cancellationToken);
        var school = AdmissionSchool(data, context.User);
        if (school is null) return Error(403, "招生学校账号未绑定有效学校");
        // One batch per approved plan of this school, each paired with the latest reporting record
        // for that plan's exam.
        var batches = Records(data, "plan")
            .Where(item => item.SchoolId == school.Id && item.Status == "approved")
            .Select(plan => ReportingBatch(data, plan, LatestReportingRecord(data, plan.ExamId, school.Id)))
            .ToArray();
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["school"] = SchoolJson(school),
            ["batches"] = new JsonArray(batches)
        });
    }

    public async Task<AdminDocumentResult> ExportAdmissionSchoolReportingAsync(string? sessionToken, string examId, CancellationToken cancellationToken)
    {
        // Document endpoints resolve the session separately and wrap errors with DocumentError so
        // the result stays an AdminDocumentResult.
        var (user, documentError) = await ResolveAdmissionSchoolDocumentAsync(sessionToken, cancellationToken);
        if (documentError is not null) return documentError;
        var data = await LoadAsync(cancellationToken);
        var school = AdmissionSchool(data, user);
        if (school is null) return DocumentError(Error(403, "招生学校账号未绑定有效学校"));
        var plan = Records(data, "plan", Clean(examId, 64)).FirstOrDefault(item => item.SchoolId == school.Id && item.Status == "approved");
        // Export needs an editable reporting record, not just the latest one, and a missing plan
        // or record both answer 404.
        var reporting = plan is null ? null : EditableReportingRecord(data, plan.ExamId, school.Id);
        if (plan is null || reporting is null) return DocumentError(Error(404, "当前考试还没有可维护的报到批次"));
        // Each row copies chosen fields, renaming statusCode and note to reportingStatusCode and
        // reportingNote; values are cloned because the source rows still own their nodes.
        var rows = ReportingRows(data, plan, reporting).Select(item => new JsonObject
        {
            ["noticeNumber"] = item["noticeNumber"]?.DeepClone(),
            ["candidateNumber"] = item["candidateNumber"]?.DeepClone(),
            ["name"] = item["name"]?.DeepClone(),
            ["examCode"] = item["examCode"]?.DeepClone(),
            ["schoolCode"] = item["schoolCode"]?.DeepClone(),
            ["categoryName"] = item["categoryName"]?.DeepClone(),
            ["reportingStatusCode"] = item["statusCode"]?.DeepClone(),
            ["reportingNote"] = item["note"]?.DeepClone()
        }).ToArray();
        // The round defaults to 1 when missing or not an integer and appears in both the sheet
        // caption and the file name.
        var round = Integer(reporting.Payload["round"], 1);
        return new AdminDocumentResult(
            200,
            Spreadsheets.SystemWorkbook.Build("admission_reporting", rows, false, $"{round} 轮｜{school.Name}"),
            WorkbookContentType,
            $"{round}轮-{school.Name}-考生报到状态.xlsx");
    }

}
