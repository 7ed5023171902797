/*
 * Opens a URI in a new tab by calling window.open with the "_blank" target.
 */
using Messenger.Client.Core;
using Microsoft.JSInterop;

namespace Messenger.Client.Shared.Services;

/// <summary>Opens a link in a new browser tab.</summary>
public sealed class BrowserExternalUriLauncher(IJSRuntime js) : IExternalUriLauncher
{
    public async Task<bool> OpenAsync(Uri uri, CancellationToken cancellationToken = default)
    {
        await js.InvokeVoidAsync("open", cancellationToken, uri.AbsoluteUri, "_blank");
        // Returns true whenever the call completes, since the value open returns is not read.
        return true;
    }
}
