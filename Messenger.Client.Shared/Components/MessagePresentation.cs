using Messenger.Contracts;

namespace Messenger.Client.Shared.Components;

/// <summary>Short texts that stand for a message in previews and players.</summary>
public static class MessagePresentation
{
    /// <summary>One line for a message: its text, or its kind when it has none to show.</summary>
    public static string Preview(MessageDto message)
    {
        if (message.DeletedAt is not null) return "Сообщение удалено";
        if (message.Type == "File" && MediaKinds.Of(message.ContentType) is not (MediaKind.Image or MediaKind.Video)
            && !string.IsNullOrWhiteSpace(message.FileName))
            return message.FileName;
        return Kind(message.Type, message.ContentType) ?? message.Content.Trim();
    }

    /// <summary>The label of a message kind that has no text to show (voice, file, call, location); null for text.</summary>
    public static string? Kind(string type, string? contentType) => type switch
    {
        "Voice" => "Голосовое сообщение",
        "File" => MediaKinds.Of(contentType) switch
        {
            MediaKind.Image => "Фото",
            MediaKind.Video => "Видео",
            _ => "Файл",
        },
        "Call" => "Звонок",
        "Location" => "Геопозиция",
        _ => null,
    };

    /// <summary>A duration as m:ss, e.g. 75.4 s gives "1:15".</summary>
    public static string Clock(double seconds)
    {
        var total = (int)Math.Max(0, seconds);
        return $"{total / 60}:{total % 60:00}";
    }
}
