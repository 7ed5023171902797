using Microsoft.AspNetCore.Components;

namespace Messenger.Client.Shared.Pages;

/// <summary>Модальный чат поездки (<c>/taxi/chat/{OrderId}</c>).</summary>
[Route("/taxi/chat/{OrderId:guid}")]
public partial class TaxiChat
{
    [Parameter] public Guid OrderId { get; set; }

    [Inject] NavigationManager Navigation { get; set; } = default!;
    [Inject] Messenger.Client.Shared.Services.RouteTransitionState RouteTransitions { get; set; } = default!;

    /// <summary>
    /// The fallback "/taxi" is used only when there is no earlier screen to go back to; it is
    /// pushed, not replaced.
    /// </summary>
    void Close()
    {
        // Возврат по истории экранов, иначе — на главный экран такси.
        RouteTransitions.NavigateBack(Navigation, "/taxi", replaceHistoryEntry: false);
    }
}
