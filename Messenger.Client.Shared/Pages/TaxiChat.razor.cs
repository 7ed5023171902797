/*
 * Authorized page for a trip chat addressed by an order GUID, whose Close asks script whether
 * browser history can go back and otherwise falls back to the taxi home route.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Messenger.Client.Shared.Pages;

/// <summary>Модальный чат поездки (<c>/taxi/chat/{OrderId}</c>).</summary>
[Route("/taxi/chat/{OrderId:guid}")]
[Authorize]
public partial class TaxiChat
{
    [Parameter] public Guid OrderId { get; set; }

    [Inject] NavigationManager Navigation { get; set; } = default!;
    [Inject] Messenger.Client.Shared.Services.RouteTransitionState RouteTransitions { get; set; } = default!;
    [Inject] IJSRuntime JsRuntime { get; set; } = default!;

    async Task Close()
    {
        // Возврат по истории экранов, иначе — на главный экран такси.
        bool canBack;
        // Any interop failure counts as no history, so closing still reaches /taxi instead of
        // throwing.
        try { canBack = await JsRuntime.InvokeAsync<bool>("messengerCanGoBack"); } catch { canBack = false; }
        if (canBack)
            await JsRuntime.InvokeVoidAsync("history.back");
        else
            RouteTransitions.NavigateBack(Navigation, "/taxi");
    }
}
