namespace Messenger.Contracts;

public static class LiveLocationPeriods
{
    /// <summary>
    /// Values are in seconds: 900 is 15 × 60 and 28800 is 8 × 3600.
    /// </summary>
    public const int FifteenMinutes = 900;
    public const int OneHour = 3600;
    public const int EightHours = 28800;

    // Whitelist only: any other duration is rejected.
    public static bool IsSupported(int seconds) => seconds is
        FifteenMinutes or OneHour or EightHours;
}
