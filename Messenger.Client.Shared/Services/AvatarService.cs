using System.Collections.Concurrent;

namespace Messenger.Client.Shared.Services;

/// <summary>
/// Fetches a user's avatar from <c>GET /users/{id}/avatar</c> and caches it as a
/// <c>data:</c> URL, so an <c>&lt;img&gt;</c> can bind without auth headers.
/// Profile images are re-requested often, so caching is much cheaper than
/// going back to the API per paint.
/// </summary>
public sealed class AvatarService : IAvatarService
{
    private const int MaxEntries = 300;

    private readonly HttpClient _http;
    private readonly ConcurrentDictionary<Guid, string?> _cache = new();
    // One in-flight fetch at a time: many items render the same avatar at once.
    private readonly SemaphoreSlim _lock = new(1, 1);

    public AvatarService(HttpClient http)
    {
        _http = http;
    }

    public async Task<string?> GetAvatarUrlAsync(Guid userId)
    {
        // An empty id makes no request and is not cached.
        if (userId == Guid.Empty)
        {
            return null;
        }

        // A fast path without the lock; cached nulls are hits too, so users without an avatar are
        // not refetched.
        if (_cache.TryGetValue(userId, out var hit))
        {
            return hit;
        }

        await _lock.WaitAsync();
        try
        {
            // Re-checked after waiting, since the previous holder may have fetched this same user.
            if (_cache.TryGetValue(userId, out hit))
            {
                return hit;
            }

            // A 404 leaves this null, and that null is cached.
            string? url = null;
            try
            {
                using var resp = await _http.GetAsync($"/users/{userId}/avatar");
                if (resp.IsSuccessStatusCode)
                {
                    var bytes = await resp.Content.ReadAsByteArrayAsync();
                    // Responses without a content type are labelled as PNG.
                    var mime = resp.Content.Headers.ContentType?.MediaType ?? "image/png";
                    url = "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
                }
                else if (resp.StatusCode != System.Net.HttpStatusCode.NotFound)
                {
                    return null;
                }
            }
            catch
            {
                // A transient failure must not poison the cache — the next
                // render retries. 404 (no avatar) is cached so we stop asking.
                return null;
            }

            // Writes happen only under the lock, so the cache overshoots MaxEntries by at most one
            // before Trim runs.
            _cache[userId] = url;
            Trim();
            return url;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Drop a cached avatar so the next read refetches it (after an upload/remove).</summary>
    public void Invalidate(Guid userId)
    {
        _cache.TryRemove(userId, out _);
    }

    /// <summary>Bound the cache; evict arbitrary entries once it grows too large.</summary>
    private void Trim()
    {
        if (_cache.Count <= MaxEntries)
        {
            return;
        }

        // Enumerating a ConcurrentDictionary while removing from it is allowed; the order of
        // eviction is unspecified.
        foreach (var key in _cache.Keys)
        {
            if (_cache.Count <= MaxEntries)
            {
                break;
            }
            _cache.TryRemove(key, out _);
        }
    }
}
