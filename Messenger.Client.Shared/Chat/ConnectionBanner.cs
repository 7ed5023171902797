namespace Messenger.Client.Shared.Chat;

/// <summary>
/// The app-level connection banner's notion of connected/disconnected.
///
/// A loss of connection does not show the banner at once: <c>Changed(false)</c>
/// hands out a token for a delayed check, and reconnecting hides the banner and
/// invalidates every pending token, so a short blip never shows it. <c>Elapsed</c>
/// carries the generation of the transition that scheduled it, so a delayed
/// disconnected check can only act on its own.
/// </summary>
public sealed class ConnectionBanner
{
    /// <summary>The last reported link state.</summary>
    public bool Connected { get; private set; } = true;
    public bool Visible { get; private set; }

    private int _generation;

    /// <summary>Report the current connection state. Returns a token for a delayed
    /// disconnected presentation check, or <c>null</c> when presentation is already
    /// settled and needs no delay.</summary>
    public int? Changed(bool connected)
    {
        _generation++;
        Connected = connected;
        // Every change increments the generation, so a token handed out for an earlier drop no
        // longer matches.
        if (!connected) return _generation;    // delay the disconnected presentation
        Visible = false;                        // reconnecting hides the banner
        return null;
    }

    /// <summary>Delayed-check callback. Only the transition's own generation may show the
    /// banner, and only if the link is still down.</summary>
    public bool Elapsed(int token)
    {
        // A reconnect, or a later drop that issued a newer token, makes this token stale; an
        // already visible banner is not shown twice.
        if (token != _generation || Connected || Visible) return false;
        Visible = true;
        return true;
    }
}
