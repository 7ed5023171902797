namespace Messenger.Client.Shared.Services;

/// <summary>Shared parsing and compatibility rules for the theme modes. The
/// explicit light/dark choice remains authoritative; the older two-value key
/// is used only when no mode is stored.</summary>
public static class ThemeModes
{
    public const string StorageKey = "tg-theme";
    public const string LegacyDarkKey = "tg-theme-dark";

    /// <summary>
    /// A stored mode wins; the legacy flag counts only when the mode is missing or unknown.
    /// Example: stored null with legacy "1" gives Dark, and stored "light" with legacy "1" gives
    /// Light.
    /// </summary>
    public static ThemeMode Parse(string? stored, string? legacyDark)
    {
        return stored switch
        {
            "system" => ThemeMode.System,
            "light" => ThemeMode.Light,
            "dark" => ThemeMode.Dark,
            _ when legacyDark == "1" => ThemeMode.Dark,
            _ when legacyDark == "0" => ThemeMode.Light,
            _ => ThemeMode.System
        };
    }

    /// <summary>
    /// Every value other than Light and Dark is written as "system", and Parse reads that back the
    /// same way.
    /// </summary>
    public static string Format(ThemeMode mode) => mode switch
    {
        ThemeMode.Light => "light",
        ThemeMode.Dark => "dark",
        _ => "system"
    };

    /// <summary>
    /// Returns whether dark is in effect; System defers to the device setting passed in.
    /// </summary>
    public static bool Resolve(ThemeMode mode, bool systemDark) => mode switch
    {
        ThemeMode.Light => false,
        ThemeMode.Dark => true,
        _ => systemDark
    };

    public static string Title(ThemeMode mode) => mode switch
    {
        ThemeMode.Light => "Светлая",
        ThemeMode.Dark => "Тёмная",
        _ => "Как в системе"
    };
}
