using System.Globalization;

namespace Messenger.Client.Shared.Chat;

/// <summary>
/// Texts for a shared location. A share is live from its message until LiveUntil, unless stopped
/// earlier.
/// </summary>
public static class LocationPresentation
{
    public static bool IsLive(LocationMessageDto location, DateTimeOffset now) =>
        location.LiveUntil is { } until && location.StoppedAt is null && now < until;

    public static string Title(LocationMessageDto location, DateTimeOffset now) =>
        IsLive(location, now) ? "Трансляция геопозиции" : "Геопозиция";

    public static string Status(LocationMessageDto location, DateTimeOffset now) =>
        IsLive(location, now) ? "Геопозиция транслируется"
        : location.LiveUntil is not null ? "Трансляция завершена"
        : "Отправленная геопозиция";

    /// <summary>Accuracy, when known, and the local time of the fix, e.g. "±25 м · обновлено 14:05".</summary>
    public static string Detail(LocationMessageDto location, DateTimeOffset now)
    {
        var time = location.RecordedAt.ToLocalTime();
        var when = time.Date == now.ToLocalTime().Date ? $"{time:HH:mm}" : $"{time:dd.MM HH:mm}";
        var recorded = IsLive(location, now) ? $"обновлено {when}" : when;
        return double.IsFinite(location.AccuracyM) && location.AccuracyM > 0
            ? $"±{Math.Round(location.AccuracyM):0} м · {recorded}"
            : recorded;
    }

    /// <summary>Time left until the share ends, e.g. "1 ч 05 мин", "12 мин"; empty when not live.</summary>
    public static string Remaining(LocationMessageDto location, DateTimeOffset now)
    {
        if (!IsLive(location, now)) return "";
        var left = location.LiveUntil!.Value - now;
        var minutes = (int)Math.Ceiling(left.TotalMinutes);
        return minutes >= 60 ? $"{minutes / 60} ч {minutes % 60:00} мин" : $"{minutes} мин";
    }

    /// <summary>"lat, lon" in invariant culture, for the clipboard.</summary>
    public static string Coordinates(LocationMessageDto location) =>
        string.Create(CultureInfo.InvariantCulture, $"{location.Latitude:0.######}, {location.Longitude:0.######}");
}
