/*
 * Navigates to /login on initialization, replacing the history entry so Back skips the page that
 * required sign-in.
 */
using Microsoft.AspNetCore.Components;

namespace Messenger.Client.Shared.Layout;

public class RedirectToLogin : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    protected override void OnInitialized() =>
        Navigation.NavigateTo("/login", new NavigationOptions { ReplaceHistoryEntry = true });
}
