using Microsoft.JSInterop;

namespace Messenger.Client.Shared.Services;

/// <summary>
/// Браузерная реализация <see cref="IAppBadgeService"/>.
/// </summary>
public sealed class BrowserAppBadgeService(IJSRuntime js) : IAppBadgeService
{
    readonly IJSRuntime _js = js;

    /// <summary>
    /// Only JSException is swallowed, so a missing tgAppBadge API hides the badge; other failures
    /// still reach the caller.
    /// </summary>
    public async Task SetCountAsync(long count)
    {
        try
        {
            await _js.InvokeVoidAsync("tgAppBadge.set", count);
        }
        catch (JSException)
        {
            // Старый браузер или недоступный API: бейдж не показываем.
        }
    }
}
