/*
 * Turns a conversation's sound preference and the current time into UI text and an SVG icon
 * fragment. Each method checks the temporary mute first through IsTemporarilyMuted(now), then
 * falls back to Mode. Any mode other than Mentions or None is treated as sound on. The methods
 * share no state, so they can be called in any order.
 */
using Messenger.Client.Core;

namespace Messenger.Client.Shared.Chat;

/// <summary>
/// Passing now in, rather than reading a clock, lets the caller fix the moment the mute is judged
/// at, so the three results agree for one render.
/// </summary>
public static class ConversationSoundPresentation
{
    /// <summary>
    /// Temporary mute takes priority over the stored mode, so a temporarily muted conversation
    /// reads as muted whatever its mode.
    /// </summary>
    public static string Title(ConversationSoundPreference preference, DateTimeOffset now) =>
        preference.IsTemporarilyMuted(now) ? "Звук беседы выключен" :
        preference.Mode switch { ClientNotificationMode.Mentions => "Только упоминания", ClientNotificationMode.None => "Звук беседы выключен", _ => "Звук беседы включён" };

    /// <summary>
    /// While temporarily muted, MutedUntil is read with ! and shown in local time as day.month
    /// hour:minute, which assumes IsTemporarilyMuted is true only when MutedUntil has a value.
    /// </summary>
    public static string Caption(ConversationSoundPreference preference, DateTimeOffset now) =>
        preference.IsTemporarilyMuted(now) ? $"До {preference.MutedUntil!.Value.ToLocalTime():dd.MM HH:mm}; упоминания останутся со звуком" :
        preference.Mode switch { ClientNotificationMode.Mentions => "Обычные сообщения приходят без звука", ClientNotificationMode.None => "Отключён настройкой уведомлений", _ => "Звучат все новые сообщения" };

    /// <summary>
    /// Returns one of three path fragments. The first is for Mentions when not muted, and the
    /// second for any other unmuted mode except None. The third is for a temporary mute or None,
    /// which are the same cases Title reports as sound off.
    /// </summary>
    public static string Icon(ConversationSoundPreference preference, DateTimeOffset now) =>
        !preference.IsTemporarilyMuted(now) && preference.Mode != ClientNotificationMode.None
            ? preference.Mode == ClientNotificationMode.Mentions
                ? "<path d=\"M12 23c1.1 0 1.99-.89 1.99-1.99h-3.98c0 1.1.89 1.99 1.99 1.99zm8.29-4.71L19 17v-6c0-3.35-2.36-6.15-5.5-6.83V3c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5v1.17C7.36 4.85 5 7.65 5 11v6l-1.29 1.29c-.63.63-.19 1.71.7 1.71h15.17c.9 0 1.34-1.08.71-1.71zM13 16h-2v-2h2v2zm0-5c0 .55-.45 1-1 1s-1-.45-1-1V9c0-.55.45-1 1-1s1 .45 1 1v2z\"/>"
                : "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 16v-5c0-3.07-1.64-5.64-4.5-6.32V4c0-.83-.68-1.5-1.51-1.5S10.5 3.17 10.5 4v.68C7.63 5.36 6 7.92 6 11v5l-1.3 1.29c-.63.63-.19 1.71.7 1.71h13.17c.89 0 1.34-1.08.71-1.71L18 16zm-6.01 6c1.1 0 2-.9 2-2h-4c0 1.1.89 2 2 2zM6.77 4.73c.42-.38.43-1.03.03-1.43-.38-.38-1-.39-1.39-.02C3.7 4.84 2.52 6.96 2.14 9.34c-.09.61.38 1.16 1 1.16.48 0 .9-.35.98-.83.3-1.94 1.26-3.67 2.65-4.94zM18.6 3.28c-.4-.37-1.020-.36-1.4.02-.4.4-.38 1.04.03 1.42 1.38 1.27 2.35 3 2.65 4.94.07.48.49.83.98.83.61 0 1.09-.55.99-1.16-.38-2.37-1.55-4.48-3.25-6.05z\"/>"
            : "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 22c1.1 0 2-.9 2-2h-4c0 1.1.89 2 2 2zm6-11c0-3.07-1.64-5.64-4.5-6.32V4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5v.68c-.24.06-.47.15-.69.23L18 13.1V11zM5.41 3.35L4 4.76l2.81 2.81C6.29 8.57 6 9.73 6 11v5l-1.29 1.29c-.63.63-.19 1.71.7 1.71h12.83l1.74 1.74 1.41-1.41L5.41 3.35z\"/>";
}
