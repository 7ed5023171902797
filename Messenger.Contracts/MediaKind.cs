using System.Text.Json.Serialization;

namespace Messenger.Contracts;

/// <summary>Категория вложения — для выбора иконки/предпросмотра.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MediaKind
{
    /// <summary>
    /// Sent as member names, so renaming one changes the JSON value.
    /// </summary>
    File,
    Image,
    Video,
    Audio,
}
