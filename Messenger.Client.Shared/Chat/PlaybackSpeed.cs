using System.Globalization;

namespace Messenger.Client.Shared.Chat;

/// <summary>The voice playback speeds, cycled by the speed button.</summary>
public static class PlaybackSpeed
{
    static readonly double[] Speeds = [1d, 1.5d, 2d];

    public static double Next(double speed) => Speeds[(Array.IndexOf(Speeds, Normalize(speed)) + 1) % Speeds.Length];

    /// <summary>Null, NaN or a speed not in the list reads as normal speed.</summary>
    public static double Normalize(double? speed)
    {
        foreach (var listed in Speeds)
            if (speed is { } value && Math.Abs(listed - value) < 0.01) return listed;
        return 1d;
    }

    public static string Label(double speed) => Normalize(speed).ToString("0.#", CultureInfo.InvariantCulture) + "x";
}
