using System.Net.Http.Json;
using System.Text.Json;
using Messenger.Contracts;

namespace Messenger.Client.Core;

/// <summary>Client for synchronised user data: the content API plus a parsed local cache.</summary>
public sealed class AccountDataClient(HttpClient http, TimeProvider? timeProvider = null)
{
    public static readonly TimeSpan DefaultDebounce = TimeSpan.FromSeconds(1);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, JsonElement> _global = [];
    private readonly Dictionary<(Guid Room, string Type), JsonElement> _scoped = [];
    private readonly Dictionary<string, CancellationTokenSource> _debounced = [];
    private volatile bool _loaded;

    /// <summary>Raised after the cache is reloaded or an item is received or changed locally.</summary>
    public event Action? Changed;

    /// <summary>Wires sync deliveries: the account's global data and each loaded conversation's scoped data.</summary>
    public void Attach(SyncClient sync)
    {
        sync.AccountDataChanged += ApplyGlobal;
        sync.ConversationSynced += conversation =>
        {
            // A conversation with no data is skipped, so no Changed event fires for it.
            if (conversation.AccountData is { Count: > 0 } data)
            {
                ApplyScoped(conversation.Id, data);
            }
        };
    }

    /// <summary>Loads the full data set when it has not been loaded yet.</summary>
    public Task EnsureLoadedAsync(CancellationToken cancellationToken = default) =>
        _loaded ? Task.CompletedTask : LoadAsync(cancellationToken);

    /// <summary>Drops the whole cache without writing anything, so the next read reloads the server's state. Used when the account's data changes without pushed deliveries, such as on a server switch.</summary>
    public void Reset()
    {
        List<CancellationTokenSource> pending;
        lock (_gate)
        {
            _global.Clear();
            _scoped.Clear();
            pending = [.. _debounced.Values];
            _debounced.Clear();
        }
        foreach (var timer in pending)
        {
            // Cancelled outside the lock so that continuations running on cancellation never run
            // while the gate is held.
            try { timer.Cancel(); }
            catch (ObjectDisposedException) { } // the delay finished and disposed its source between snapshot and cancel
        }
        // Cleared before Changed fires, so a handler that calls EnsureLoadedAsync reloads from the
        // server instead of seeing an empty but loaded cache.
        _loaded = false;
        Changed?.Invoke();
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await http.GetFromJsonAsync<AccountDataSnapshotDto>("/account_data", cancellationToken);
        // A null body leaves the existing cache and the loaded flag as they were.
        if (snapshot is null)
        {
            return;
        }
        lock (_gate)
        {
            _global.Clear();
            _scoped.Clear();
            foreach (var item in snapshot.Global)
            {
                Put(_global, item.Type, item.Content);
            }
            foreach (var item in snapshot.Conversations)
            {
                Put(_scoped, (item.ConversationId, item.Type), item.Content);
            }
        }
        // Set only after the cache is filled, so EnsureLoadedAsync skips loading only once data is
        // present.
        _loaded = true;
        Changed?.Invoke();
    }

    /// <summary>The cached data of a global type, or null when unset.</summary>
    public T? Get<T>(string type)
    {
        lock (_gate)
        {
            // Each read deserializes the stored element again, so callers get their own instance
            // and cannot change the cache through it.
            return _global.TryGetValue(type, out var element) ? element.Deserialize<T>(Json) : default;
        }
    }

    /// <summary>The cached data of a room-scoped type, or null when unset.</summary>
    public T? Get<T>(Guid conversationId, string type)
    {
        lock (_gate)
        {
            return _scoped.TryGetValue((conversationId, type), out var element) ? element.Deserialize<T>(Json) : default;
        }
    }

    public Task SetAsync<T>(string type, T value, CancellationToken cancellationToken = default)
    {
        // The cache is updated before the write. If the PUT fails, the local value stays and the
        // HttpRequestException reaches the caller.
        Cache(type, value);
        return PutAsync(GlobalUrl(type), value, cancellationToken);
    }

    public Task SetAsync<T>(Guid conversationId, string type, T value, CancellationToken cancellationToken = default)
    {
        Cache(conversationId, type, value);
        return PutAsync(ScopedUrl(conversationId, type), value, cancellationToken);
    }

    /// <summary>
    /// Caches the value now and writes it after the delay, so a burst of changes to one type costs a single server write carrying the latest value. Only the newest value is written; rapid changes within the delay may still interleave across clients. Failed writes are dropped — a debounced burst supersedes them.
    /// </summary>
    public void SetDebounced<T>(Guid conversationId, string type, T value, TimeSpan? delay = null)
    {
        Cache(conversationId, type, value);
        // The key joins the conversation and the type, so each conversation debounces its own copy
        // of a type separately.
        Schedule($"{conversationId}:{type}", delay ?? DefaultDebounce, token => PutAsync(ScopedUrl(conversationId, type), value, token));
    }

    /// <inheritdoc cref="SetDebounced{T}(Guid, string, T, TimeSpan?)" />
    public void SetDebounced<T>(string type, T value, TimeSpan? delay = null)
    {
        Cache(type, value);
        Schedule(type, delay ?? DefaultDebounce, token => PutAsync(GlobalUrl(type), value, token));
    }

    /// <summary>
    /// Escaping keeps a type such as "a/b" in one path segment, as "a%2Fb".
    /// </summary>
    private static string GlobalUrl(string type) => $"/account_data/{Uri.EscapeDataString(type)}";

    private static string ScopedUrl(Guid conversationId, string type) =>
        $"/conversations/{conversationId}/account_data/{Uri.EscapeDataString(type)}";

    private void ApplyGlobal(IReadOnlyList<AccountDataDto> values)
    {
        lock (_gate)
        {
            foreach (var item in values)
            {
                Put(_global, item.Type, item.Content);
            }
        }
        Changed?.Invoke();
    }

    private void ApplyScoped(Guid conversationId, IReadOnlyList<AccountDataDto> values)
    {
        lock (_gate)
        {
            foreach (var item in values)
            {
                Put(_scoped, (conversationId, item.Type), item.Content);
            }
        }
        Changed?.Invoke();
    }

    private void Cache<T>(string type, T value)
    {
        lock (_gate)
        {
            // A null value deletes the entry, matching Put, which treats JSON null content as
            // deleted.
            if (value is null)
            {
                _global.Remove(type);
            }
            else
            {
                _global[type] = JsonSerializer.SerializeToElement(value, Json);
            }
        }
        // Raised after the lock is released, so handlers run without holding the gate.
        Changed?.Invoke();
    }

    private void Cache<T>(Guid conversationId, string type, T value)
    {
        lock (_gate)
        {
            if (value is null)
            {
                _scoped.Remove((conversationId, type));
            }
            else
            {
                _scoped[(conversationId, type)] = JsonSerializer.SerializeToElement(value, Json);
            }
        }
        Changed?.Invoke();
    }

    private async Task PutAsync<T>(string url, T value, CancellationToken cancellationToken)
    {
        using var response = await http.PutAsJsonAsync(url, value, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    private void Schedule(string key, TimeSpan delay, Func<CancellationToken, Task> write)
    {
        CancellationTokenSource source;
        lock (_gate)
        {
            if (_debounced.Remove(key, out var previous))
            {
                // Cancelling ends the older pending delay without writing, so only the latest
                // value for this key reaches the server.
                previous.Cancel();
                previous.Dispose();
            }
            source = new CancellationTokenSource();
            _debounced[key] = source;
        }
        // Fire-and-forget: DelayThenWriteAsync catches every exception itself, so nothing escapes
        // unobserved.
        _ = DelayThenWriteAsync(key, source, delay, write);
    }

    private async Task DelayThenWriteAsync(string key, CancellationTokenSource source, TimeSpan delay, Func<CancellationToken, Task> write)
    {
        try
        {
            // Uses the injected TimeProvider, so a fake clock can drive the debounce delay in
            // tests.
            await Task.Delay(delay, _time, source.Token);
            await write(source.Token);
        }
        catch (OperationCanceledException)
        {
            // A newer value superseded this one, or the cache was reset: nothing to write.
        }
        catch
        {
            // Best effort: a failed debounced write is superseded by the next change or cache reload.
        }
        finally
        {
            lock (_gate)
            {
                // Removes the entry only while it is still this call's own source, so a finishing
                // superseded write never drops the newer pending one.
                if (_debounced.TryGetValue(key, out var current) && current == source)
                {
                    _debounced.Remove(key); // superseded sources finish here too; never leak them
                }
            }
            source.Dispose();
        }
    }

    /// <summary>Stores non-empty content and clears entries whose content was deleted.</summary>
    private static void Put<TKey>(Dictionary<TKey, JsonElement> store, TKey key, JsonElement content)
    {
        // Undefined or null content deletes the key, so a pushed deletion clears the cached entry.
        if (content.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            store.Remove(key);
            return;
        }
        store[key] = content;
    }
}
