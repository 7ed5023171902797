/*
 * Decides whether an inbound message gets realtime attention and, if so, plays an in-app sound,
 * shows a system notification, or both. HandleAsync gates on page visibility and push support,
 * then on the rules in IncomingMessageNotification.ShouldAlert. Sound must pass the global mute,
 * the per-conversation setting and a suppression window shared across all messages. A notification
 * needs Granted permission, and it carries the sound itself when the notification service reports
 * platform sound. Sender names come from the server and are cached per conversation, and failures
 * in sound or notification are swallowed.
 */
using Messenger.Client.Core;
using Messenger.Contracts;
using System.Collections.Concurrent;
using System.Net.Http.Json;

namespace Messenger.Client.Shared.Services;

/// <summary>
/// Applies the visibility and mute policy to an inbound message and presents
/// it with a sound and a system notification.
/// </summary>
public sealed class IncomingMessageAttentionService
{
    private readonly HttpClient _http;
    private readonly ISoundService _sound;
    private readonly ISystemNotificationService _notifications;
    private readonly UiPreferences _preferences;
    private readonly ConversationSoundSettingsService _conversationSounds;
    private readonly IPushNotificationRegistration _pushNotifications;
    /// <summary>
    /// Maps conversation id to a user-id→name map; a refetch replaces the whole entry for that
    /// conversation.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, IReadOnlyDictionary<Guid, string>> _memberNames = new();
    /// <summary>
    /// One instance serves every call to HandleAsync, so its 1.5-second window spans all
    /// conversations.
    /// </summary>
    private readonly MessageSoundSuppression _soundSuppression = new(TimeSpan.FromSeconds(1.5));

    public IncomingMessageAttentionService(
        HttpClient http,
        ISoundService sound,
        ISystemNotificationService notifications,
        UiPreferences preferences,
        ConversationSoundSettingsService conversationSounds,
        IPushNotificationRegistration pushNotifications)
    {
        _http = http;
        _sound = sound;
        _notifications = notifications;
        _preferences = preferences;
        _conversationSounds = conversationSounds;
        _pushNotifications = pushNotifications;
    }

    public async Task HandleAsync(
        IncomingMessageSource source,
        MessageDto message,
        Guid currentUserId,
        Guid? activeConversationId,
        ConversationSummaryDto? conversation,
        string? route = null)
    {
        bool hostVisible;
        // A failed visibility probe counts as hidden, and that value feeds both gates below.
        try { hostVisible = await _sound.IsPageVisibleAsync(); }
        catch { hostVisible = false; }

        // Returning here means this message gets neither a realtime sound nor a notification.
        if (!IncomingMessageNotification.ShouldUseRealtimePresentation(
            hostVisible, _pushNotifications.IsSupported))
        {
            return;
        }

        if (!IncomingMessageNotification.ShouldAlert(
                source,
                message.SenderId == currentUserId,
                string.Equals(message.Type, "Call", StringComparison.OrdinalIgnoreCase),
                message.ConversationId,
                activeConversationId,
                hostVisible))
        {
            return;
        }

        // A null MentionedUserIds list yields null, and the `== true` comparison turns that into
        // "not a mention".
        var isMention = message.MentionsEveryone
            || message.MentionedUserIds?.Contains(currentUserId) == true;
        var now = DateTimeOffset.UtcNow;
        // Because && short-circuits, TryAcquire is only reached for messages that pass the mute
        // and per-conversation checks.
        var playSound = !_preferences.IsSoundMuted
            && _conversationSounds.ShouldPlay(message.ConversationId, isMention, now)
            && _soundSuppression.TryAcquire(now);
        SystemNotificationPermission permission;
        // A failing permission query is treated as Unsupported, which skips the notification
        // entirely.
        try { permission = await _notifications.GetPermissionAsync(); }
        catch { permission = SystemNotificationPermission.Unsupported; }
        // Platform sound applies only when the notification will actually be shown; without
        // Granted permission the app plays its own sound instead.
        var usePlatformSound = playSound
            && _notifications.UsesPlatformSound
            && permission == SystemNotificationPermission.Granted;

        // Example: with playSound, UsesPlatformSound and Granted all true, no app sound plays and
        // the notification is shown with silent false. If permission is Denied, the app sound
        // plays and no notification is shown.
        Task soundTask = !playSound || usePlatformSound
            ? Task.CompletedTask
            : IgnoreFailureAsync(isMention ? _sound.PlayMentionAsync : _sound.PlayMessageInAsync);
        Task notificationTask = permission == SystemNotificationPermission.Granted
            ? IgnoreFailureAsync(() => ShowNotificationAsync(
                message, conversation, isMention, silent: !usePlatformSound, route))
            : Task.CompletedTask;

        // Both tasks run together; IgnoreFailureAsync keeps WhenAll from throwing because of
        // either one.
        await Task.WhenAll(soundTask, notificationTask);
    }

    private async Task ShowNotificationAsync(
        MessageDto message,
        ConversationSummaryDto? conversation,
        bool isMention,
        bool silent,
        string? route)
    {
        string? senderName;
        // isGroup is null when no summary is given; any type other than "Direct"
        // (case-insensitive) counts as a group.
        bool? isGroup = conversation is null
            ? null
            : !string.Equals(conversation.Type, "Direct", StringComparison.OrdinalIgnoreCase);
        // In a direct chat where the sender is the other user, the conversation title serves as
        // the name and no request is made; isGroup == false implies conversation is non-null.
        if (isGroup == false && conversation?.OtherUserId == message.SenderId)
            senderName = conversation.Title;
        else
            senderName = await ResolveSenderAsync(message.ConversationId, message.SenderId);

        var notification = IncomingMessageNotification.CreatePresentation(
            _preferences.NotificationPreview,
            message.ConversationId,
            isGroup,
            conversation?.Title,
            senderName,
            message.Type,
            message.Content,
            isMention ? MessageNotificationKind.Mention : MessageNotificationKind.Message,
            message.ContentType);
        // A caller-supplied route overrides the Url that CreatePresentation produced.
        if (route is not null)
            notification = notification with { Url = route };

        await _notifications.ShowAsync(notification, silent);
    }

    private async Task<string?> ResolveSenderAsync(Guid conversationId, Guid senderId)
    {
        // Member names are cached per conversation for the life of the service; a sender missing
        // from the cache (one who joined later) fetches the members again.
        if (_memberNames.TryGetValue(conversationId, out var known)
            && known.TryGetValue(senderId, out var name))
            return name;

        try
        {
            // A null response body becomes an empty list, so an empty map is cached and the name
            // resolves to null.
            var members = await _http.GetFromJsonAsync<List<MemberDto>>(
                $"/conversations/{conversationId:D}/members") ?? [];
            // ToDictionary throws on a duplicate UserId; the catch then returns null and leaves
            // the cache unchanged.
            known = members.ToDictionary(x => x.UserId, x => x.Name);
            _memberNames[conversationId] = known;
            return known.GetValueOrDefault(senderId);
        }
        catch { return null; }
    }

    /// <summary>
    /// The method takes a delegate rather than a Task, so an exception thrown synchronously by the
    /// action is caught as well.
    /// </summary>
    private static async Task IgnoreFailureAsync(Func<Task> action)
    {
        try { await action(); }
        catch { /* attention is best-effort and must not disturb message handling */ }
    }
}
