using System.Text.Json;

namespace Messenger.Client.Shared.Services;

/// <summary>
/// Reads the "app.notifications" account data, { "mode": "all"|"mentions"|"none", "mutedUntil": date },
/// globally and per conversation, and decides whether a message plays a sound.
/// </summary>
public static class NotificationSoundPolicy
{
    /// <summary>Unset data (an Undefined element) reads as Inherit with no mute.</summary>
    public static ConversationSoundPreference ParseConversation(JsonElement conversationData)
    {
        DateTimeOffset? mutedUntil = conversationData.ValueKind == JsonValueKind.Object
            && conversationData.TryGetProperty("mutedUntil", out var until)
            && until.ValueKind == JsonValueKind.String
            && until.TryGetDateTimeOffset(out var at) ? at : null;
        return new ConversationSoundPreference(ParseMode(conversationData), mutedUntil);
    }

    /// <summary>
    /// A temporary mute lets only mentions sound; otherwise the conversation mode applies, or the
    /// global one when it inherits. Unset everywhere means every message sounds.
    /// </summary>
    public static bool ShouldPlay(JsonElement globalData, JsonElement conversationData, bool isMention, DateTimeOffset now)
    {
        var conversation = ParseConversation(conversationData);
        if (conversation.IsTemporarilyMuted(now)) return isMention;
        var mode = conversation.Mode == ClientNotificationMode.Inherit ? ParseMode(globalData) : conversation.Mode;
        return mode switch
        {
            ClientNotificationMode.Mentions => isMention,
            ClientNotificationMode.None => false,
            _ => true
        };
    }

    /// <summary>The stored form of a mode; Inherit is stored as null.</summary>
    public static string? ModeValue(ClientNotificationMode mode) =>
        mode == ClientNotificationMode.Inherit ? null : mode.ToString().ToLowerInvariant();

    private static ClientNotificationMode ParseMode(JsonElement data) =>
        data.ValueKind == JsonValueKind.Object
        && data.TryGetProperty("mode", out var value)
        && value.ValueKind == JsonValueKind.String
        && Enum.TryParse<ClientNotificationMode>(value.GetString(), ignoreCase: true, out var mode)
        && Enum.IsDefined(mode)
            ? mode
            : ClientNotificationMode.Inherit;
}
