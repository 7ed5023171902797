/*
 * Asks the browser script tgLocation.getCurrent for a position and turns its result into a
 * ChatLocationSample.
 */
using Microsoft.JSInterop;

namespace Messenger.Client.Shared.Services;

/// <summary>The browser's current position (navigator.geolocation); null when denied or unavailable.</summary>
public sealed class BrowserChatLocationService(IJSRuntime js) : IChatLocationService
{
    public async Task<ChatLocationSample?> GetCurrentAsync(CancellationToken cancellationToken = default)
    {
        // A null result from the script comes back as null.
        var fix = await js.InvokeAsync<BrowserPosition?>("tgLocation.getCurrent", cancellationToken);
        // Timestamp is taken as Unix epoch milliseconds, and the long cast drops any fractional
        // part.
        return fix is null
            ? null
            : new ChatLocationSample(fix.Latitude, fix.Longitude, fix.Accuracy,
                DateTimeOffset.FromUnixTimeMilliseconds((long)fix.Timestamp));
    }

    /// <summary>
    /// The shape the script's result is deserialized into.
    /// </summary>
    private sealed record BrowserPosition(double Latitude, double Longitude, double Accuracy, double Timestamp);
}
