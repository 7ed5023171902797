namespace Messenger.Client.Shared.Auth;

/// <summary>
/// Everything that differs between the reverse-login pages. The protocol and the dialog are
/// identical.
/// </summary>
public sealed record ReverseLoginChannel(
    string Slug,
    string DisplayName,
    string WaitingTitle,
    string Instruction,
    string WaitingHint,
    string ManualHint,
    string Unavailable,
    string Undeliverable)
{
    /// <summary>
    /// Button label built from DisplayName; for WhatsApp it reads "Открыть WhatsApp".
    /// </summary>
    public string OpenButton => $"Открыть {DisplayName}";

    /// <summary>
    /// What the visitor sends when the link does not land on the right conversation. WhatsApp
    /// needs no bot command, so its manual text carries no `/start `.
    /// </summary>
    public string ManualText(string key) =>
        Slug == ReverseLoginChannel.WhatsApp.Slug
            ? $"Вход в Bellavo: {key}"
            : $"/start {key}";

    /// <summary>
    /// Slug is both the URL segment of every endpoint and the value ManualText compares, so this is
    /// the only channel whose manual text lacks the `/start ` prefix; any other slug gets it.
    /// </summary>
    public static readonly ReverseLoginChannel WhatsApp = new(
        Slug: "whatsapp",
        DisplayName: "WhatsApp",
        WaitingTitle: "Отправьте сообщение",
        Instruction: "Откройте WhatsApp и отправьте нам готовое сообщение — ничего в нём не меняйте. Код придёт ответом в ту же переписку.",
        WaitingHint: "Ждём ваше сообщение…",
        ManualHint: "Если ссылка не открылась, отправьте на наш номер этот текст:",
        Unavailable: "Вход через WhatsApp сейчас недоступен. Попробуйте другой способ.",
        Undeliverable: "WhatsApp не принял сообщение на этот номер. Войдите другим способом.");

    /// <summary>
    /// The slug "telegram-bot", not the display name, is what goes into the request paths.
    /// </summary>
    public static readonly ReverseLoginChannel Telegram = new(
        Slug: "telegram-bot",
        DisplayName: "Telegram",
        WaitingTitle: "Подтвердите в Telegram",
        Instruction: "Откроется переписка с нашим ботом. Нажмите «Начать», затем кнопку «Отправить мой номер» — код придёт туда же.",
        WaitingHint: "Ждём подтверждения…",
        ManualHint: "Если ссылка не открылась, найдите бота в Telegram и отправьте ему эту команду:",
        Unavailable: "Вход через Telegram сейчас недоступен. Попробуйте другой способ.",
        Undeliverable: "Telegram не смог доставить сообщение. Разблокируйте бота или войдите другим способом.");
}
