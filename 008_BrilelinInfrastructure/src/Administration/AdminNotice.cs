/*
 * Carries one administrative notice as display-ready text fields plus a pinned flag.
 */
using MySqlConnector;

namespace Brilelin.Infrastructure.Administration;

internal sealed record AdminNotice(
    string Id,
    string Title,
    string Summary,
    string Content,
    string Category,
    bool Pinned,
    string Status,
    string PublishAt,
    string CreatedAt,
    string Author);
