/*
 * Draws the scope pills for the conversation list and re-renders whenever the filter or the
 * conversation store reports a change. It keeps no state of its own. Both the selected scope and
 * whether the bar shows at all come from ConversationFilter, checked against Store.Items on each
 * render.
 */
using Messenger.Client.Shared.Chat;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Messenger.Client.Shared.Components;

/// <summary>Полоска отбора бесед — пилюли, выбранная подсвечена.</summary>
public class ConversationFilterBar : ComponentBase, IDisposable
{
    [Inject] public required ConversationFilter Filter { get; init; }
    [Inject] public required Services.ConversationStore Store { get; init; }

    /// <summary>
    /// Fixed order in which the pills are drawn.
    /// </summary>
    private static readonly ConversationScope[] Scopes =
    [
        ConversationScope.All, ConversationScope.Unread, ConversationScope.Groups,
    ];

    protected override void OnInitialized()
    {
        Filter.Changed += OnChanged;
        Store.Changed += OnChanged;
    }

    /// <summary>
    /// Unsubscribes both handlers so later events no longer re-render a disposed component or keep
    /// it referenced.
    /// </summary>
    public void Dispose()
    {
        Filter.Changed -= OnChanged;
        Store.Changed -= OnChanged;
    }

    /// <summary>
    /// Changed may be raised outside the renderer's context, so the re-render goes through
    /// InvokeAsync. The returned task is not awaited.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Renders nothing when the filter decides the bar is not needed for the current items.
        if (!Filter.IsVisible(Store.Items))
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "conv-filters");
        builder.AddAttribute(2, "role", "tablist");
        builder.AddAttribute(3, "aria-label", "Отбор бесед");
        foreach (var scope in Scopes)
        {
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "role", "tab");
            builder.AddAttribute(7, "class", "chip " + (Filter.Scope == scope ? "on" : null));
            builder.AddAttribute(8, "aria-selected", Filter.Scope == scope ? "true" : "false");
            // foreach gives each iteration its own scope variable, so every pill selects its own
            // scope.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Filter.Select(scope); }));
            builder.AddContent(10, ConversationFilter.Label(scope));
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
