/*
 * Immutable records for an account number rule: a separator, an active flag and the segments it
 * lists.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Record equality checks Segments with the list's own Equals, not item by item.
/// </summary>
internal sealed record AccountNumberRule(
    string Id,
    string Name,
    string Separator,
    bool Active,
    string CreatedBy,
    string UpdatedAt,
    IReadOnlyList<AccountNumberSegment> Segments);

internal sealed record AccountNumberSegment(string Id, string Type, string Value, int Width, int Position);
