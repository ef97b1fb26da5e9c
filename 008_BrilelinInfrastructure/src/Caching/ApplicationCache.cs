/*
 * Caches JSON objects produced by async loaders, in Redis while its connection is up and otherwise
 * in an in-process dictionary with expiry and a size cap. Each Redis key embeds a per-namespace
 * version counter stored in Redis, so invalidation bumps that counter instead of deleting keys.
 * Locally, a per-namespace generation number plus removal of prefixed entries plays the same role.
 * Concurrent callers for one key share a single in-flight load tagged with the generation it
 * started under. A Redis error during a call sends that call down the local path.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using StackExchange.Redis;

namespace Brilelin.Infrastructure.Caching;

internal sealed class ApplicationCache : IApplicationCache, IDisposable
{
    private readonly int _defaultTtlSeconds;
    private readonly int _maxEntries;
    private readonly string _prefix;
    private readonly IConnectionMultiplexer? _connection;
    private readonly IDatabase? _database;
    /// <summary>
    /// Keyed "namespace:key"; each entry carries its own expiry time.
    /// </summary>
    private readonly ConcurrentDictionary<string, LocalEntry> _values = new(StringComparer.Ordinal);
    /// <summary>
    /// In-flight loads, keyed by the local full key or by "redis:" plus the Redis key, so the two
    /// paths never share an entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingEntry> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// A namespace with no entry counts as generation 0; InvalidateAsync raises it by one.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _generations = new(StringComparer.Ordinal);
    private readonly object _pruneLock = new();
    private volatile bool _unavailable;

    /// <summary>
    /// Environment values that are unset, non-numeric or not positive fall back to the defaults,
    /// and larger ones are capped, e.g. a TTL of 90000 becomes 86400.
    /// </summary>
    public ApplicationCache()
        : this(Environment.GetEnvironmentVariable("REDIS_URL")?.Trim(),
            PositiveInteger("REDIS_CACHE_TTL_SECONDS", 60, 86400),
            PositiveInteger("LOCAL_CACHE_MAX_ENTRIES", 200, 5000),
            SanitizePrefix(Environment.GetEnvironmentVariable("REDIS_CACHE_PREFIX")))
    {
    }

    internal ApplicationCache(
        string? redisUrl,
        int defaultTtlSeconds = 60,
        int maxEntries = 200,
        string prefix = "exam-information")
    {
        // Out-of-range arguments are pulled into range, e.g. a TTL of 0 becomes 1 second.
        _defaultTtlSeconds = Math.Clamp(defaultTtlSeconds, 1, 86400);
        _maxEntries = Math.Clamp(maxEntries, 1, 5000);
        _prefix = SanitizePrefix(prefix);
        var value = redisUrl?.Trim();
        // No URL means no connection at all; Status then reports "disabled".
        if (string.IsNullOrEmpty(value)) return;
        try
        {
            var options = ConfigurationOptions.Parse(value);
            // Connect returns even when the server is unreachable, and the multiplexer keeps
            // retrying in the background, so Enabled can turn true later.
            options.AbortOnConnectFail = false;
            options.ConnectTimeout = PositiveInteger("REDIS_CONNECT_TIMEOUT_MS", 1500, 30000);
            options.ConnectRetry = 1;
            _connection = ConnectionMultiplexer.Connect(options);
            _database = _connection.GetDatabase();
            _unavailable = !_connection.IsConnected;
        }
        catch (Exception ex) when (ex is RedisException or ArgumentException)
        {
            // A bad connection string or a failed connect leaves _database null; Status then
            // reports "unavailable".
            _unavailable = true;
        }
    }

    public bool Enabled => _database is not null && _connection?.IsConnected == true;
    /// <summary>
    /// _unavailable only affects this value when there is no database; otherwise the live
    /// connection state decides.
    /// </summary>
    public string Status => _database is null ? _unavailable ? "unavailable" : "disabled" : Enabled ? "ready" : "unavailable";

    public async Task<JsonObject> RememberJsonAsync(
        string cacheNamespace,
        string key,
        Func<Task<JsonObject>> loader,
        int? ttlSeconds = null)
    {
        var lifetime = Math.Clamp(ttlSeconds ?? _defaultTtlSeconds, 1, 86400);
        if (!Enabled)
            return await RememberLocalAsync(cacheNamespace, key, loader, lifetime);

        try
        {
            // With prefix "exam-information", namespace "scores", version "3" and key "42", the
            // key is "exam-information:scores:3:42"; after an invalidation the version becomes 4,
            // so old keys are never read again and simply expire.
            var version = await NamespaceVersionAsync(cacheNamespace);
            var redisKey = $"{_prefix}:{cacheNamespace}:{version}:{key}";
            var cached = await _database!.StringGetAsync(redisKey);
            // A missing value or one that is not a JSON object counts as a miss and is reloaded.
            if (cached.HasValue && JsonNode.Parse(cached.ToString()) is JsonObject cachedPayload)
                return cachedPayload;

            // storeLocal is false, so a Redis-path result is written only to Redis, never to
            // _values.
            var loaded = await CoalescedLoadAsync("redis:" + redisKey, cacheNamespace, loader, lifetime, false);
            await _database.StringSetAsync(
                redisKey,
                loaded.ToJsonString(),
                TimeSpan.FromSeconds(lifetime));
            return loaded;
        }
        catch (Exception ex) when (ex is RedisException or RedisTimeoutException)
        {
            _unavailable = true;
        }
        // Reached only after a Redis error; the loader may run again here even if it already ran
        // above.
        return await RememberLocalAsync(cacheNamespace, key, loader, lifetime);
    }

    public async Task<bool> InvalidateAsync(string cacheNamespace)
    {
        // The generation is raised first, so loads already in flight for this namespace are
        // neither stored locally nor shared with later callers.
        _generations.AddOrUpdate(cacheNamespace, 1, (_, value) => value + 1);
        var prefix = cacheNamespace + ":";
        foreach (var key in _values.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)))
            _values.TryRemove(key, out _);
        // Local entries are already cleared; false only reports that Redis was not updated.
        if (!Enabled) return false;
        try
        {
            await _database!.StringIncrementAsync(VersionKey(cacheNamespace));
            return true;
        }
        catch (Exception ex) when (ex is RedisException or RedisTimeoutException)
        {
            _unavailable = true;
            return false;
        }
    }

    private async Task<JsonObject> RememberLocalAsync(
        string cacheNamespace,
        string key,
        Func<Task<JsonObject>> loader,
        int ttlSeconds)
    {
        var fullKey = cacheNamespace + ":" + key;
        if (_values.TryGetValue(fullKey, out var entry))
        {
            if (entry.ExpiresAt > DateTimeOffset.UtcNow)
                return Parse(entry.Json);
            _values.TryRemove(fullKey, out _);
        }

        return await CoalescedLoadAsync(fullKey, cacheNamespace, loader, ttlSeconds, storeLocal: true);
    }

    private async Task<JsonObject> CoalescedLoadAsync(
        string fullKey,
        string cacheNamespace,
        Func<Task<JsonObject>> loader,
        int ttlSeconds,
        bool storeLocal)
    {
        var expectedGeneration = Generation(cacheNamespace);
        // A pending load from an older generation is dropped instead of reused; removal by key and
        // value only drops that exact entry.
        while (_pending.TryGetValue(fullKey, out var existing))
        {
            if (existing.Generation == expectedGeneration)
                return Parse(await existing.Loading);
            _pending.TryRemove(new KeyValuePair<string, PendingEntry>(fullKey, existing));
        }

        // The loader starts before TryAdd; if another caller registers first, this result is
        // discarded and the winner's load is awaited.
        Task<string> loading = LoadJsonAsync(loader);
        var pending = new PendingEntry(expectedGeneration, loading);
        if (!_pending.TryAdd(fullKey, pending))
            return Parse(await _pending[fullKey].Loading);

        try
        {
            var json = await loading;
            // Stored only if no invalidation happened during the load.
            if (storeLocal && Generation(cacheNamespace) == expectedGeneration)
            {
                _values[fullKey] = new LocalEntry(json, DateTimeOffset.UtcNow.AddSeconds(ttlSeconds));
                Prune();
            }
            return Parse(json);
        }
        finally
        {
            // Removes only this call's own entry, so a newer one under the same key survives;
            // after a failed load the next call retries.
            _pending.TryRemove(new KeyValuePair<string, PendingEntry>(fullKey, pending));
        }
    }

    private async Task<string> NamespaceVersionAsync(string cacheNamespace)
    {
        var key = VersionKey(cacheNamespace);
        var value = await _database!.StringGetAsync(key);
        if (value.HasValue) return value.ToString();
        // SET only if absent, so concurrent first readers agree on one value; the reread picks up
        // whichever write won.
        await _database.StringSetAsync(key, "1", when: When.NotExists);
        value = await _database.StringGetAsync(key);
        return value.HasValue ? value.ToString() : "1";
    }

    private void Prune()
    {
        // Expired entries go first, then the soonest-expiring ones until the count fits: with a
        // cap of 200 and 203 live entries, the three earliest to expire are evicted.
        lock (_pruneLock)
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var item in _values.Where(item => item.Value.ExpiresAt <= now))
                _values.TryRemove(item.Key, out _);
            foreach (var key in _values.OrderBy(item => item.Value.ExpiresAt)
                .Select(item => item.Key)
                .Take(Math.Max(0, _values.Count - _maxEntries)))
                _values.TryRemove(key, out _);
        }
    }

    private long Generation(string cacheNamespace)
        => _generations.GetValueOrDefault(cacheNamespace);

    private string VersionKey(string cacheNamespace)
        => _prefix + ":namespace:" + cacheNamespace;

    private static async Task<string> LoadJsonAsync(Func<Task<JsonObject>> loader)
        => (await loader()).ToJsonString();

    /// <summary>
    /// A JSON literal null yields an empty object.
    /// </summary>
    private static JsonObject Parse(string json)
        => JsonNode.Parse(json)?.AsObject() ?? new JsonObject();

    private static int PositiveInteger(string name, int fallback, int maximum)
        => int.TryParse(Environment.GetEnvironmentVariable(name), out var parsed) && parsed > 0
            ? Math.Min(parsed, maximum)
            : fallback;

    private static string SanitizePrefix(string? value)
    {
        var source = string.IsNullOrWhiteSpace(value) ? "exam-information" : value.Trim();
        // Any character other than an ASCII letter, digit, '-', ':' or '_' becomes '-', e.g. "my
        // app" becomes "my-app".
        var sanitized = new string(source.Select(character => char.IsAsciiLetterOrDigit(character) || character is '-' or ':' or '_'
            ? character
            : '-').ToArray());
        return sanitized.Length == 0 ? "exam-information" : sanitized;
    }

    public void Dispose()
    {
        _connection?.Dispose();
    }

    private sealed record LocalEntry(string Json, DateTimeOffset ExpiresAt);
    private sealed record PendingEntry(long Generation, Task<string> Loading);
}
