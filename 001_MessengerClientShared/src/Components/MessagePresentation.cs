using Messenger.Contracts;

namespace Messenger.Client.Shared.Components;

/// <summary>Short texts that stand for a message in previews and players.</summary>
public static class MessagePresentation
{
    /// <summary>One line for a message: its text, or its kind when it has none to show.</summary>
    public static string Preview(MessageDto message)
    {
        if (message.DeletedAt is not null) return "Сообщение удалено";
        return message.Type switch
        {
            "Voice" => "Голосовое сообщение",
            "Call" => "Звонок",
            "Location" => "Геопозиция",
            "File" => MediaKinds.Of(message.ContentType) switch
            {
                MediaKind.Image => "Фото",
                MediaKind.Video => "Видео",
                _ => string.IsNullOrWhiteSpace(message.FileName) ? "Файл" : message.FileName,
            },
            _ => message.Content.Trim(),
        };
    }

    /// <summary>A duration as m:ss, e.g. 75.4 s gives "1:15".</summary>
    public static string Clock(double seconds)
    {
        var total = (int)Math.Max(0, seconds);
        return $"{total / 60}:{total % 60:00}";
    }
}
