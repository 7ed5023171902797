/*
 * Backs the terms page: going back is handed to the shared route-transition state with "/" as an
 * argument, and section jumps call a JavaScript function with the card element and section id.
 */
using Messenger.Client.Shared.Components;
using Messenger.Client.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Messenger.Contracts.Legal;

namespace Messenger.Client.Shared.Pages;

public partial class Terms : ComponentBase
{
    ElementReference _card;

    [Inject] public required NavigationManager Nav { get; init; }
    [Inject] public required RouteTransitionState RouteTransitions { get; init; }
    [Inject] public required IJSRuntime Js { get; init; }

    void GoBack() => RouteTransitions.NavigateBack(Nav, "/", false);

    /// <summary>
    /// AsTask turns the ValueTask from InvokeVoidAsync into the Task this method returns.
    /// </summary>
    Task ScrollToAsync(string sectionId) =>
        Js.InvokeVoidAsync("messengerScrollToMessage", _card, sectionId).AsTask();
}
