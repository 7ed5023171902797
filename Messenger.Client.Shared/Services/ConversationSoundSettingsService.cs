/*
 * Reads and writes per-conversation notification sound preferences stored under the
 * "app.notifications" account-data key, and leaves parsing and the play decision to
 * NotificationSoundPolicy. ShouldPlay weighs the account-wide value together with the
 * conversation's own value.
 */
using System.Text.Json;
using Messenger.Client.Core;

namespace Messenger.Client.Shared.Services;

public sealed class ConversationSoundSettingsService(AccountDataClient accountData)
{
    public ConversationSoundPreference Get(Guid conversationId)
        => NotificationSoundPolicy.ParseConversation(accountData.Get<JsonElement>(conversationId, "app.notifications"));

    public bool ShouldPlay(Guid conversationId, bool isMention, DateTimeOffset now)
        => NotificationSoundPolicy.ShouldPlay(
            accountData.Get<JsonElement>("app.notifications"),
            accountData.Get<JsonElement>(conversationId, "app.notifications"),
            isMention,
            now);

    public Task SetMutedUntilAsync(
        Guid conversationId,
        DateTimeOffset? mutedUntil,
        CancellationToken cancellationToken = default)
    {
        // The current preference is read first so that the write keeps the existing mode and
        // changes only mutedUntil.
        var current = Get(conversationId);
        return accountData.SetAsync(conversationId, "app.notifications", new
        {
            mode = NotificationSoundPolicy.ModeValue(current.Mode),
            mutedUntil
        }, cancellationToken);
    }
}
