/*
 * Carries the "this navigation was a back move" signal from the code that navigates to the page
 * that renders next, and names the transition direction. NavigateBack records the target's route
 * key, and ConsumeBack compares the arriving location against it. A separate one-shot flag marks
 * browser-history back moves. Both values are read-and-cleared under one lock.
 */
using Microsoft.AspNetCore.Components;

namespace Messenger.Client.Shared.Services;

public sealed class RouteTransitionState
{
    private readonly object _gate = new();
    private string? _backTarget;
    private bool _historyBack;

    public void NavigateBack(
        NavigationManager navigation,
        string href,
        bool replaceHistoryEntry = false)
    {
        // The key is stored before NavigateTo, so it is already set when the new location is
        // consumed.
        lock (_gate)
            _backTarget = RouteKey(navigation.ToAbsoluteUri(href).AbsoluteUri);
        navigation.NavigateTo(href, new NavigationOptions
        {
            ReplaceHistoryEntry = replaceHistoryEntry
        });
    }

    public bool ConsumeBack(string location)
    {
        lock (_gate)
        {
            // The target is cleared whether or not it matched, so a recorded back applies to one
            // arrival only.
            var isBack = _backTarget == RouteKey(location);
            _backTarget = null;
            return isBack;
        }
    }

    public void MarkHistoryBack()
    {
        lock (_gate)
            _historyBack = true;
    }

    public bool ConsumeHistoryBack()
    {
        lock (_gate)
        {
            var isBack = _historyBack;
            _historyBack = false;
            return isBack;
        }
    }

    public static string ResolveDirection(
        bool explicitlyBack,
        int currentRootIndex,
        int nextRootIndex,
        bool historyBack = false)
    {
        if (explicitlyBack)
            return "back";
        // When both routes are root sections, the section index wins; equal indices give
        // "section-up".
        if (currentRootIndex >= 0 && nextRootIndex >= 0)
            return nextRootIndex <= currentRootIndex ? "section-up" : "section-down";
        return historyBack ? "back" : "forward";
    }

    public static string RouteKey(string uri)
    {
        var path = new Uri(uri, UriKind.Absolute).AbsolutePath.TrimEnd('/').ToLowerInvariant();
        if (string.IsNullOrEmpty(path) || path == "/")
            return "/";
        return path.StartsWith("/c/", StringComparison.Ordinal)
            ? "/"
            : path;
    }
}
