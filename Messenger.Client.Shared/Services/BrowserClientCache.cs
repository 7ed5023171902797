using System.Text.Json;
using Messenger.Contracts;
using Microsoft.JSInterop;

namespace Messenger.Client.Shared.Services;

/// <summary>
/// <see cref="IClientCache"/> over the browser's localStorage, one key per kind (and per
/// conversation) under a per-user prefix, so saved chats survive a reload. Entries read once are
/// kept in memory. Before <see cref="InitAsync"/> reads find nothing and writes are dropped;
/// a full storage drops the write, never the caller.
/// </summary>
public sealed class BrowserClientCache(IJSRuntime js) : IClientCache
{
    private const string Root = "mc-cache:";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Dictionary<string, object?> _memory = [];
    private string? _prefix;

    public Task InitAsync(Guid userId)
    {
        var prefix = Root + userId.ToString("N") + ":";
        if (prefix != _prefix) _memory.Clear();
        _prefix = prefix;
        return Task.CompletedTask;
    }

    public Task<CachedProfile?> GetProfileAsync() => ReadAsync<CachedProfile>("profile");
    public Task SaveProfileAsync(CachedProfile profile) => WriteAsync("profile", profile);

    public Task<CachedContactDirectory?> GetContactDirectoryAsync() => ReadAsync<CachedContactDirectory>("contacts");
    public Task SaveContactDirectoryAsync(CachedContactDirectory directory) => WriteAsync("contacts", directory);
    public Task ClearContactDirectoryAsync() => WriteAsync<CachedContactDirectory>("contacts", null);

    public async Task<IReadOnlyList<ConversationSummaryDto>> GetConversationsAsync() =>
        await ReadAsync<List<ConversationSummaryDto>>("conversations") ?? [];

    public Task SaveConversationsAsync(IReadOnlyList<ConversationSummaryDto> list) =>
        WriteAsync("conversations", list.ToList());

    public async Task<IReadOnlyList<MessageDto>> GetMessagesAsync(Guid conversationId, int take = 500, long? beforeSeq = null)
    {
        var held = await ReadAsync<List<MessageDto>>(MessagesKey(conversationId)) ?? [];
        return held.Where(m => beforeSeq is null || m.Seq < beforeSeq).TakeLast(take).ToList();
    }

    public async Task UpsertMessagesAsync(Guid conversationId, IEnumerable<MessageDto> messages)
    {
        var key = MessagesKey(conversationId);
        var held = (await ReadAsync<List<MessageDto>>(key) ?? []).ToDictionary(m => m.Id);
        foreach (var message in messages) held[message.Id] = message;
        // Ordered by Seq; the oldest go first once the cap is passed.
        var kept = held.Values.OrderBy(m => m.Seq).TakeLast(ClientCacheLimits.MessagesPerConversation).ToList();
        await WriteAsync(key, kept);
    }

    public async Task DeleteMessageAsync(Guid conversationId, Guid messageId)
    {
        var key = MessagesKey(conversationId);
        var held = await ReadAsync<List<MessageDto>>(key);
        if (held is not null && held.RemoveAll(m => m.Id == messageId) > 0) await WriteAsync(key, held);
    }

    public Task<ReadMarkersDto?> GetReadMarkersAsync(Guid conversationId) =>
        ReadAsync<ReadMarkersDto>("markers:" + conversationId.ToString("N"));

    public Task SaveReadMarkersAsync(Guid conversationId, ReadMarkersDto markers) =>
        WriteAsync("markers:" + conversationId.ToString("N"), markers);

    public async Task<IReadOnlyList<ReactionDto>> GetReactionsAsync(Guid conversationId) =>
        await ReadAsync<List<ReactionDto>>("reactions:" + conversationId.ToString("N")) ?? [];

    public Task SaveReactionsAsync(Guid conversationId, IReadOnlyList<ReactionDto> reactions) =>
        WriteAsync("reactions:" + conversationId.ToString("N"), reactions.ToList());

    /// <summary>Removes every user's entries, not just the current one's.</summary>
    public async Task ClearAsync()
    {
        // No user until the next InitAsync, so a write still in flight cannot bring entries back.
        _prefix = null;
        _memory.Clear();
        await js.InvokeVoidAsync("messengerCache.clear", Root);
    }

    private static string MessagesKey(Guid conversationId) => "messages:" + conversationId.ToString("N");

    private async Task<T?> ReadAsync<T>(string kind) where T : class
    {
        if (_prefix is null) return null;
        var key = _prefix + kind;
        if (_memory.TryGetValue(key, out var held)) return held as T;
        T? value = null;
        try
        {
            var text = await js.InvokeAsync<string?>("localStorage.getItem", key);
            if (text is not null) value = JsonSerializer.Deserialize<T>(text, Json);
        }
        catch (JsonException)
        {
            // An entry of an older shape reads as missing.
        }
        _memory[key] = value;
        return value;
    }

    private async Task WriteAsync<T>(string kind, T? value) where T : class
    {
        if (_prefix is null) return;
        var key = _prefix + kind;
        _memory[key] = value;
        try
        {
            if (value is null) await js.InvokeVoidAsync("localStorage.removeItem", key);
            else await js.InvokeVoidAsync("localStorage.setItem", key, JsonSerializer.Serialize(value, Json));
        }
        catch (JSException)
        {
            // Storage full or unavailable: the memory copy still serves this session.
        }
    }
}
