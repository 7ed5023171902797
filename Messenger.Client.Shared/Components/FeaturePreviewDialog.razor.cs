/*
 * Renders a MudBlazor dialog for a feature preview: an icon, a small eyebrow label, a title, a
 * description and a fixed notice, plus one filled button that closes the dialog. The render tree
 * is built by hand. BuildRenderTree opens a MudDialog and hands it RenderContent and RenderActions
 * as its content and actions fragments. The button reaches the enclosing dialog through the
 * cascaded dialog instance, so the component must be shown by the MudBlazor dialog service for
 * closing to work.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Messenger.Client.Shared.Components;

public class FeaturePreviewDialog : ComponentBase
{
    /// <summary>
    /// Added with no value to every plain element this class emits, including the notice span
    /// written as raw markup, so styles scoped by this attribute match them. The MudBlazor child
    /// components do not receive it.
    /// </summary>
    private const string ScopeAttribute = "b-avn4p8w5qi";

    private const string NoticeIcon =
        """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M11.19 1.36l-7 3.11C3.47 4.79 3 5.51 3 6.3V11c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V6.3c0-.79-.47-1.51-1.19-1.83l-7-3.11c-.51-.23-1.11-.23-1.62 0zm-1.9 14.93L6.7 13.7c-.39-.39-.39-1.02 0-1.41.39-.39 1.02-.39 1.41 0L10 14.17l5.88-5.88c.39-.39 1.02-.39 1.41 0 .39.39.39 1.02 0 1.41l-6.59 6.59c-.38.39-1.02.39-1.41 0z"/>""";

    /// <summary>
    /// Whitespace text inserted between sibling elements. Between inline elements it can show as a
    /// visible gap.
    /// </summary>
    private const string Indent = "\r\n            ";

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>
    /// Default icon. Callers may pass any SVG inner markup, which MudIcon draws as the icon's
    /// contents.
    /// </summary>
    [Parameter] public string Icon { get; set; } =
        """<g><rect fill="none" height="24" width="24" x="0"/></g><g><g><path d="M19.46,8l0.79-1.75L22,5.46c0.39-0.18,0.39-0.73,0-0.91l-1.75-0.79L19.46,2c-0.18-0.39-0.73-0.39-0.91,0l-0.79,1.75 L16,4.54c-0.39,0.18-0.39,0.73,0,0.91l1.75,0.79L18.54,8C18.72,8.39,19.28,8.39,19.46,8z M11.5,9.5L9.91,6 C9.56,5.22,8.44,5.22,8.09,6L6.5,9.5L3,11.09c-0.78,0.36-0.78,1.47,0,1.82l3.5,1.59L8.09,18c0.36,0.78,1.47,0.78,1.82,0l1.59-3.5 l3.5-1.59c0.78-0.36,0.78-1.47,0-1.82L11.5,9.5z M18.54,16l-0.79,1.75L16,18.54c-0.39,0.18-0.39,0.73,0,0.91l1.75,0.79L18.54,22 c0.18,0.39,0.73,0.39,0.91,0l0.79-1.75L22,19.46c0.39-0.18,0.39-0.73,0-0.91l-1.75-0.79L19.46,16 C19.28,15.61,18.72,15.61,18.54,16z"/></g></g>""";
    [Parameter] public string Eyebrow { get; set; } = "Предпросмотр";
    /// <summary>
    /// Title and Description both default to empty. AddContent encodes them as text, so markup in
    /// them is shown literally rather than parsed.
    /// </summary>
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter, EditorRequired] public string Description { get; set; } = "";

    /// <summary>
    /// Relies on the cascaded instance. Outside a MudBlazor dialog it is never assigned, and this
    /// call fails.
    /// </summary>
    private void Close() => MudDialog.Close();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals, unique across all three builders, so diffing can
        // match each frame to its source position between renders. Don't compute or reuse them.
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(32, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder content)
    {
        content.OpenElement(2, "div");
        content.AddAttribute(3, "class", "feature-preview");
        content.AddAttribute(4, ScopeAttribute);

        content.OpenElement(5, "span");
        content.AddAttribute(6, "class", "preview-icon");
        content.AddAttribute(7, "aria-hidden", "true");
        content.AddAttribute(8, ScopeAttribute);
        content.OpenComponent<MudIcon>(9);
        content.AddComponentParameter(10, "Icon", Icon);
        content.CloseComponent();
        content.CloseElement();
        content.AddMarkupContent(11, Indent);

        content.OpenElement(12, "span");
        content.AddAttribute(13, "class", "preview-eyebrow");
        content.AddAttribute(14, ScopeAttribute);
        content.AddContent(15, Eyebrow);
        content.CloseElement();
        content.AddMarkupContent(16, Indent);

        content.OpenElement(17, "h2");
        content.AddAttribute(18, ScopeAttribute);
        content.AddContent(19, Title);
        content.CloseElement();
        content.AddMarkupContent(20, Indent);

        content.OpenElement(21, "p");
        content.AddAttribute(22, ScopeAttribute);
        content.AddContent(23, Description);
        content.CloseElement();
        content.AddMarkupContent(24, Indent);

        content.OpenElement(25, "div");
        content.AddAttribute(26, "class", "preview-notice");
        content.AddAttribute(27, ScopeAttribute);
        content.OpenComponent<MudIcon>(28);
        content.AddComponentParameter(29, "Icon", NoticeIcon);
        content.CloseComponent();
        content.AddMarkupContent(30, "\r\n                ");
        // Raw markup bypasses encoding and attribute frames, so the scope attribute has to be
        // written into the tag text by hand.
        content.AddMarkupContent(31, $"<span {ScopeAttribute}>Это демонстрация интерфейса. Реальные данные не запрашиваются и никуда не отправляются.</span>");
        content.CloseElement();

        content.CloseElement();
    }

    private void RenderActions(RenderTreeBuilder actions)
    {
        actions.OpenComponent<MudButton>(33);
        actions.AddComponentParameter(34, "Variant", Variant.Filled);
        actions.AddComponentParameter(35, "Color", Color.Primary);
        // Creating the callback with this as its receiver lets the component re-render after the
        // click is handled.
        actions.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        actions.AddAttribute(37, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(38, "Понятно")));
        actions.CloseComponent();
    }
}
