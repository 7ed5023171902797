/*
 * Builds the router's render tree by hand instead of with Razor markup.
 * CascadingAuthenticationState wraps a Router that scans AppAssembly and the shared library's
 * assembly and renders the NotFound page for unknown routes. Matched routes render through
 * AuthorizeRouteView, and FocusOnNavigate receives the same RouteData.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Messenger.Client.Shared.Layout;
using Microsoft.AspNetCore.Components.Routing;

namespace Messenger.Client.Shared.Layout;

/// <summary>Общий роутер навигации: страницы по умолчанию получают MainLayout, неавторизованный
/// пользователь перенаправляется на вход, а пока идёт проверка входа показывается startup splash.</summary>
public class AppRouter : ComponentBase
{
    /// <summary>
    /// Set by the host to its own assembly; the router searches it for routable pages.
    /// </summary>
    [Parameter, EditorRequired]
    public System.Reflection.Assembly AppAssembly { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // The sequence numbers from 0 to 17 are fixed literals because Blazor's diff matches
        // frames across renders by them, so each must stay unique and unchanged when code is
        // edited.
        builder.OpenComponent<CascadingAuthenticationState>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Router>(2);
            content.AddComponentParameter(3, "AppAssembly", AppAssembly);
            // Including this assembly lets pages defined in Messenger.Client.Shared, such as Home,
            // be routed whatever assembly the host passes.
            content.AddComponentParameter(4, "AdditionalAssemblies", new[] { typeof(Messenger.Client.Shared.Pages.Home).Assembly });
            content.AddComponentParameter(5, "NotFoundPage", typeof(Messenger.Client.Shared.Pages.NotFound));
            // Found takes the matched RouteData and returns a fragment, and that fragment uses the
            // RouteData for both AuthorizeRouteView and FocusOnNavigate.
            content.AddAttribute(6, "Found", (RenderFragment<RouteData>)(routeData => found =>
            {
                found.OpenComponent<AuthorizeRouteView>(7);
                found.AddComponentParameter(8, "RouteData", routeData);
                found.AddComponentParameter(9, "DefaultLayout", typeof(MainLayout));
                found.AddAttribute(10, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => notAuthorized =>
                {
                    notAuthorized.OpenComponent<RedirectToLogin>(11);
                    notAuthorized.CloseComponent();
                }));
                found.AddAttribute(12, "Authorizing", (RenderFragment)(authorizing =>
                {
                    // The b- attributes let this raw markup match the component's scoped CSS
                    // rules, so they should not be removed.
                    authorizing.AddMarkupContent(13, "<div class=\"auth-splash\" data-startup-splash role=\"status\" aria-live=\"polite\" b-uobnzf1g5c>" +
                        "<div class=\"auth-splash-logo\" b-uobnzf1g5c><img src=\"_content/Messenger.Client.Shared/images/logo.svg\" alt b-uobnzf1g5c></div>\r\n                        " +
                        "<div class=\"auth-splash-brand\" b-uobnzf1g5c><img src=\"_content/Messenger.Client.Shared/images/logo-wordmark.svg\" alt=\"Bellavo\" b-uobnzf1g5c></div>\r\n                        " +
                        "<div class=\"auth-splash-progress\" aria-hidden=\"true\" b-uobnzf1g5c><span b-uobnzf1g5c></span></div></div>");
                }));
                found.CloseComponent();
                found.AddMarkupContent(14, "\r\n            ");
                found.OpenComponent<FocusOnNavigate>(15);
                found.AddComponentParameter(16, "RouteData", routeData);
                // After each navigation, focus goes to the first h1 that matches.
                found.AddComponentParameter(17, "Selector", "h1");
                found.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
