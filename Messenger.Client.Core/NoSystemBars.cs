namespace Messenger.Client.Core;

/// <summary>No-op chrome used outside the Android platform and in tests.</summary>
public sealed class NoSystemBars : ISystemBars
{
    /// <summary>
    /// Deliberately empty; callers can apply themes unconditionally.
    /// </summary>
    public void ApplyTheme(bool isDark, bool followsSystem = false)
    {
    }
}
