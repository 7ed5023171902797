namespace Messenger.Client.Core;

/// <summary>Platform bridge for the operating system's own status and navigation bars.</summary>
public interface ISystemBars
{
    /// <summary>
    /// When the theme follows the system, the dark flag reflects the current system setting.
    /// </summary>
    void ApplyTheme(bool isDark, bool followsSystem = false);
}
