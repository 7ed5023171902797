/*
 * Hands an attachment stream to the browser's tgMedia.saveFile through a DotNetStreamReference, so
 * the script reads the bytes and starts a download.
 */
using System.IO;
using Microsoft.JSInterop;

namespace Messenger.Client.Shared.Services;

/// <summary>Saves an attachment as a browser download (tgMedia.saveFile).</summary>
public sealed class BrowserAttachmentSaver(IJSRuntime js) : IAttachmentSaver
{
    public async Task SaveAsync(string fileName, string contentType, Stream content, CancellationToken cancellationToken = default)
    {
        // leaveOpen keeps the caller's stream open when the reference is disposed, so the caller
        // still owns it.
        using var stream = new DotNetStreamReference(content, leaveOpen: true);
        await js.InvokeVoidAsync("tgMedia.saveFile", cancellationToken, fileName, contentType, stream);
    }
}
