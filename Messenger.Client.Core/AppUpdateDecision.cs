namespace Messenger.Client.Core;

/// <summary>
/// Decides whether a check result should become an actionable offer for this install.
/// </summary>
public static class AppUpdateDecision
{
    /// <summary>
    /// Returns an offer only when latest is newer than the install. Below minVersionCode it is
    /// forced as required, ignoring snooze and announcement; e.g. installed 5, min 6, latest 8
    /// gives required.
    /// </summary>
    public static AppUpdateInfo? Offer(int installedVersionCode,
        AppUpdateInfo? latest,
        int announcedVersionCode,
        int minVersionCode,
        bool snoozed)
    {
        if (latest is null || latest.VersionCode <= installedVersionCode) return null;
        if (installedVersionCode < minVersionCode) return latest with { Required = true };
        // Optional updates appear only once announced past the installed code and while not
        // snoozed.
        if (announcedVersionCode <= installedVersionCode || snoozed) return null;
        return latest with { Required = false };
    }
}
