namespace Messenger.Client.Core;

/// <summary>Canonical surface colors shared by the app XAML and platform chrome.</summary>
public static class AppColors
{
    /// <summary>
    /// Hex RGB strings so both XAML and platform code can parse them.
    /// </summary>
    public const string Background = "#fcf8ff";
    public const string BackgroundDark = "#131318";

    /// <summary>Hex string for a theme's surface background.</summary>
    public static string BackgroundFor(bool isDark) => isDark ? BackgroundDark : Background;
}
