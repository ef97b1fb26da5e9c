/*
 * Serves the super-administrator endpoints for notices and system publications. Each public method
 * first resolves the session token through ResolveSuperAsync and returns its 401/403 result
 * unchanged on failure. Create and update read loosely typed JSON bodies, trim and cap the text
 * fields, and sanitize content through the formatter. They reject a notice whose plain text is
 * empty, then pass the record and an audit entry to the repository in one call. Listing and
 * visibility changes load one management snapshot and project publications from it with
 * AdminPublicationProjector.
 */
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Public;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Brilelin.Infrastructure.Administration;

/// <summary>Lists, creates and updates notices, and manages publication visibility for super administrators.</summary>
internal sealed class AdminNoticeService(
    IAuthenticationStateStore authenticationState,
    AuthenticationRepository authenticationRepository,
    AdminNoticeRepository repository,
    NoticeContentFormatter formatter) : IAdminNoticeService
{
    public async Task<AdminEndpointResult> ListAsync(string sessionToken, CancellationToken cancellationToken)
    {
        ResolvedAdmin admin = await ResolveSuperAsync(sessionToken, cancellationToken);
        if (admin.Error is { } failure) return failure;

        // One snapshot feeds both the notice list and the publication projection, so the two
        // arrays in the response come from the same load.
        AdminNoticeManagementSnapshot snapshot = await repository.LoadManagementAsync(cancellationToken);
        // 按发布时间倒序排序（缺失时回退创建时间）。
        JsonObject[] notices = snapshot.Notices
            .OrderByDescending(item => ParseDate(item.PublishAt ?? item.CreatedAt))
            .Select(NoticeJson)
            .ToArray();
        JsonObject[] publications = AdminPublicationProjector.Build(snapshot).ToArray();

        return Success(new JsonObject { ["ok"] = true, ["notices"] = new JsonArray(notices), ["publications"] = new JsonArray(publications) });
    }

    public async Task<AdminEndpointResult> CreateAsync(
        string sessionToken,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        ResolvedAdmin admin = await ResolveSuperAsync(sessionToken, cancellationToken);
        if (admin.Error is { } failure) return failure;

        AuthenticationUser user = admin.User!;
        // Text turns a missing node into an empty string, so an absent title fails the emptiness
        // check below rather than throwing.
        string title = Clean(Text(body["title"]), 120);
        // Emptiness is judged on the plain text of the sanitized content, so content with no text
        // left after sanitizing counts as empty.
        string sanitizedContent = formatter.Sanitize(Text(body["content"]));
        string plainContent = formatter.PlainText(sanitizedContent);
        if (title.Length == 0 || plainContent.Length == 0)
            return Error(400, "通知标题和正文不能为空");

        string summary = Clean(Text(body["summary"]), 260);
        string category = Clean(Text(body["category"]), 30);
        // Only the exact string "draft" makes a draft; a missing or any other status publishes
        // immediately.
        bool draft = Text(body["status"]) == "draft";
        // Without a summary, the first 80 characters of plain text are used; a 200-character body
        // yields an 80-character summary. Drafts get a null PublishAt, while CreatedAt is always
        // now.
        AdminNotice notice = new(
            Uid("notice"),
            title,
            summary.Length == 0 ? plainContent[..Math.Min(plainContent.Length, 80)] : summary,
            sanitizedContent,
            category.Length == 0 ? "通知公告" : category,
            JsBoolean(body["pinned"]),
            draft ? "draft" : "published",
            draft ? null : NowIso(),
            NowIso(),
            user.DisplayName);

        await repository.CreateAsync(notice, Audit(user, draft ? "保存通知草稿" : "发布通知", notice.Title), cancellationToken);
        return new AdminEndpointResult(201, new JsonObject { ["ok"] = true, ["notice"] = NoticeJson(notice) });
    }

    public async Task<AdminEndpointResult> UpdateAsync(
        string sessionToken,
        string noticeId,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        ResolvedAdmin admin = await ResolveSuperAsync(sessionToken, cancellationToken);
        if (admin.Error is { } failure) return failure;

        AuthenticationUser user = admin.User!;
        AdminNotice? existing = await repository.FindAsync(noticeId, cancellationToken);
        if (existing is null) return Error(404, "通知不存在");

        // A field the body omits or sets to JSON null reads as a null node and keeps its stored
        // value; a field that is present is cleaned and capped as on create.
        AdminNotice notice = existing with
        {
            Title = body["title"] is null ? existing.Title : Clean(Text(body["title"]), 120),
            Summary = body["summary"] is null ? existing.Summary : Clean(Text(body["summary"]), 260),
            Category = body["category"] is null ? existing.Category : Clean(Text(body["category"]), 30),
            Pinned = body["pinned"] is null ? existing.Pinned : JsBoolean(body["pinned"])
        };
        if (body["content"] is not null)
        {
            string sanitized = formatter.Sanitize(Text(body["content"]));
            if (formatter.PlainText(sanitized).Length == 0)
                return Error(400, "通知正文不能为空");
            notice = notice with { Content = sanitized };
        }
        // The merged notice is checked again because a supplied title can trim to empty even when
        // content was not sent.
        if (notice.Title.Length == 0 || formatter.PlainText(notice.Content).Length == 0)
            return Error(400, "通知标题和正文不能为空");

        string status = Text(body["status"]);
        // Status values other than "draft" or "published" are ignored and leave the stored status
        // as it was.
        bool statusChanged = status is "draft" or "published";
        if (statusChanged)
        {
            notice = notice with
            {
                Status = status,
                PublishAt = status == "published" && notice.PublishAt is null ? NowIso() : notice.PublishAt
            };
        }

        await repository.UpdateAsync(notice, Audit(user, "更新通知", $"{notice.Title} · {notice.Status}"), cancellationToken);
        return Success(new JsonObject { ["ok"] = true, ["notice"] = NoticeJson(notice) });
    }

    public async Task<AdminEndpointResult> UpdatePublicationVisibilityAsync(
        string sessionToken,
        string sourceType,
        string publicationId,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        ResolvedAdmin admin = await ResolveSuperAsync(sessionToken, cancellationToken);
        if (admin.Error is { } failure) return failure;

        AuthenticationUser user = admin.User!;
        AdminNoticeManagementSnapshot snapshot = await repository.LoadManagementAsync(cancellationToken);
        AdminPublicationRecord? source = AdminPublicationProjector.FindSourceRecord(snapshot.Records, sourceType, publicationId);
        if (source is null) return Error(404, "系统公示不存在");
        // The 404 check runs before the body is read, so an unknown publication reports 404 even
        // with a bad body.
        if (!TryReadPublicVisibility(body, out bool visible)) return Error(400, "请明确设置是否显示");

        // The payload is cloned so the snapshot record stays unchanged until it is replaced in the
        // array below.
        JsonObject payload = source.Payload.DeepClone().AsObject();
        payload["publicVisible"] = visible;
        AdminPublicationRecord updated = source with { Payload = payload, UpdatedAt = NowIso() };
        await repository.UpdatePublicationAsync(updated, Audit(user, visible ? "显示系统公示" : "隐藏系统公示", $"{sourceType} · {updated.Id}"), cancellationToken);

        // The updated record is swapped into the already loaded snapshot, so the projection shows
        // the new visibility without a second load.
        AdminPublicationRecord[] newRecords = snapshot.Records
            .Select(item => item.Id == updated.Id ? updated : item)
            .ToArray();
        JsonObject? projected = AdminPublicationProjector.Build(snapshot with { Records = newRecords })
            .FirstOrDefault(item => item["id"]?.GetValue<string>() == publicationId && item["sourceType"]?.GetValue<string>() == sourceType);
        var result = new JsonObject { ["ok"] = true };
        // When the projector yields no matching item, the response carries only the ok flag.
        if (projected is not null) result["publication"] = projected;
        return Success(result);
    }

    private async Task<ResolvedAdmin> ResolveSuperAsync(string token, CancellationToken cancellationToken)
    {
        // An empty token, an unknown session, and a missing, inactive or archived user all give
        // the same 401 message.
        if (token.Length == 0) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        string? userId = await authenticationState.GetSessionUserIdAsync(token);
        if (userId is null) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        AuthenticationUser? user = await authenticationRepository.FindUserByIdAsync(userId, cancellationToken);
        if (user is null || !user.Active || user.ArchivedAt is not null) return ResolvedAdmin.Failed(Error(401, "请先登录"));
        if (user.Role != "admin") return ResolvedAdmin.Failed(Error(403, "当前账号无权执行此操作"));
        // A null AdminLevel is treated as "super".
        return (user.AdminLevel ?? "super") == "super" ? new ResolvedAdmin(user, null) : ResolvedAdmin.Failed(Error(403, "当前管理员层级无权执行此操作"));
    }

    /// <summary>
    /// Content is sanitized again on output, and contentHtml is rendered from the stored content.
    /// </summary>
    private JsonObject NoticeJson(AdminNotice item) =>
        new()
        {
            ["id"] = item.Id,
            ["title"] = item.Title,
            ["summary"] = item.Summary,
            ["content"] = formatter.Sanitize(item.Content),
            ["category"] = item.Category,
            ["pinned"] = item.Pinned,
            ["status"] = item.Status,
            ["publishAt"] = item.PublishAt,
            ["createdAt"] = item.CreatedAt,
            ["author"] = item.Author,
            ["contentHtml"] = formatter.ContentHtml(item.Content)
        };

    // 按 JavaScript 的 Boolean(value) 取真假：null/false/""/0 为假，其余为真。
    private static bool JsBoolean(JsonNode? node)
    {
        if (node is null) return false;
        // Arrays and objects count as true, matching JavaScript truthiness.
        if (node is not JsonValue value) return true;
        if (value.TryGetValue<bool>(out bool flag)) return flag;
        if (value.TryGetValue<string>(out string? text)) return text.Length > 0;
        // For example, 0 and NaN give false, and 1.5 gives true.
        if (value.TryGetValue<double>(out double number)) return number != 0 && !double.IsNaN(number);
        return true;
    }

    // 读取 publicVisible（缺失时回退 visible），只接受布尔值。
    internal static bool TryReadPublicVisibility(JsonObject body, out bool visible)
    {
        visible = false;
        // "publicVisible" wins when both keys are present; a string such as "true" fails the bool
        // read and leads to a 400.
        return (body["publicVisible"] ?? body["visible"]) is JsonValue flag && flag.TryGetValue(out visible);
    }

    /// <summary>
    /// Non-string nodes fall back to their JSON text, so the number 42 becomes "42".
    /// </summary>
    private static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node?.ToString() ?? "";
    private static string Clean(string value, int maximum)
    {
        string trimmed = value.Trim();
        // Trims first, then caps the length; "  abc  " with a maximum of 2 becomes "ab".
        return trimmed[..Math.Min(trimmed.Length, maximum)];
    }

    /// <summary>
    /// A UTC timestamp with milliseconds and a literal Z suffix, written with the invariant
    /// culture.
    /// </summary>
    private static string NowIso() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    /// <summary>
    /// Unparseable dates map to MinValue, so in the descending sort they land last.
    /// </summary>
    private static DateTimeOffset ParseDate(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed)
            ? parsed
            : DateTimeOffset.MinValue;

    /// <summary>
    /// The id has the shape prefix, base-36 Unix milliseconds, then 8 lowercase hex characters from
    /// 4 random bytes, joined by underscores.
    /// </summary>
    private static string Uid(string prefix) => $"{prefix}_{ToBase36(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())}_{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4))}";
    private static string ToBase36(long value)
    {
        const string alphabet = "0123456789abcdefghijklmnopqrstuvwxyz";
        Span<char> buffer = stackalloc char[16];
        int position = buffer.Length;
        // Digits are filled from the right end of the buffer. The do-while turns 0 into "0"; for
        // 71, 71 % 36 = 35 gives 'z', then 71 / 36 = 1 gives '1', so the result is "1z".
        do { buffer[--position] = alphabet[(int)(value % 36)]; value /= 36; } while (value > 0);
        return new string(buffer[position..]);
    }

    private static AdminAuditEntry Audit(AuthenticationUser user, string action, string detail) =>
        new(Uid("log"), user.Id, action, detail, NowIso());
    private static AdminEndpointResult Success(JsonObject body) => new(200, body);
    private static AdminEndpointResult Error(int status, string message) => new(status, new JsonObject { ["ok"] = false, ["message"] = message });

    /// <summary>
    /// ResolveSuperAsync sets exactly one of User or Error, which is why callers use User! once
    /// Error is null.
    /// </summary>
    private sealed record ResolvedAdmin(AuthenticationUser? User, AdminEndpointResult? Error)
    {
        public static ResolvedAdmin Failed(AdminEndpointResult error) => new(null, error);
    }
}
