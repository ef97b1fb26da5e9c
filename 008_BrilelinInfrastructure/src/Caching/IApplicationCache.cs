/*
 * Declares a JSON cache grouped by namespace: RememberJsonAsync returns an object via a loader
 * with optional TTL, and InvalidateAsync clears one namespace.
 */
using System.Text.Json.Nodes;

namespace Brilelin.Infrastructure.Caching;

public interface IApplicationCache
{
    bool Enabled { get; }
    string Status { get; }
    Task<JsonObject?> RememberJsonAsync(string cacheNamespace, string key, Func<Task<JsonObject>> loader, int? ttlSeconds = null);
    Task<bool> InvalidateAsync(string cacheNamespace);
}
