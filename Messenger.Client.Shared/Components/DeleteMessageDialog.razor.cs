/*
 * Builds a MudBlazor confirmation dialog for deleting one message, using a hand-written render
 * tree instead of Razor markup. BuildRenderTree passes two fragments to MudDialog: RenderContent
 * draws the fixed warning text and, when Preview yields text, a kind label beside that preview,
 * while RenderActions draws the Cancel and Delete buttons. Both buttons only close the cascaded
 * dialog instance with a result, and the caller decides what to do with it. Message must be set
 * before the first render because Kind and Preview read it directly.
 */
using Messenger.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Messenger.Client.Shared.Components;

/// <summary>Confirm-delete dialog: shows what is about to be removed (kind + preview) so the user knows exactly which message goes, then confirms deleting it for everyone.</summary>
public class DeleteMessageDialog : ComponentBase
{
    /// <summary>
    /// Raw SVG path markup, passed to MudIcon as its Icon value.
    /// </summary>
    private const string TrashIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V9c0-1.1-.9-2-2-2H8c-1.1 0-2 .9-2 2v10zM9 9h6c.55 0 1 .45 1 1v8c0 .55-.45 1-1 1H9c-.55 0-1-.45-1-1v-8c0-.55.45-1 1-1zm6.5-5l-.71-.71c-.18-.18-.44-.29-.7-.29H9.91c-.26 0-.52.11-.7.29L8.5 4H6c-.55 0-1 .45-1 1s.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1h-2.5z\"/>";

    /// <summary>
    /// Supplied only when the component is opened through MudBlazor's dialog service; Cancel and
    /// Confirm rely on it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>
    /// EditorRequired only produces a build-time warning, so a missing Message shows up as an
    /// exception during rendering.
    /// </summary>
    [Parameter, EditorRequired] public MessageDto Message { get; set; } = default!;

    /// <summary>Human label for the message kind.</summary>
    private string Kind => MessagePresentation.Kind(Message.Type, Message.ContentType) ?? "Сообщение";

    /// <summary>Files show their name, other messages their body; voice, calls and locations get no preview. Long text is cut to 120 characters.</summary>
    private string? Preview
    {
        get
        {
            // File messages preview their file name rather than their body, so a File with
            // FileName "report.pdf" previews "report.pdf".
            var src = Message.Type == "File" ? Message.FileName : Message.Content;
            if (string.IsNullOrWhiteSpace(src) || Message.Type is "Voice" or "Call" or "Location")
            {
                return null;
            }
            src = src.Trim();
            // A 150-character body becomes its first 120 characters plus "…", 121 in all, while a
            // body of exactly 120 characters is returned unchanged.
            return src.Length <= 120 ? src : src[..120] + "…";
        }
    }

    /// <summary>
    /// The sequence numbers are literals so that render diffing can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "delete-dialog-content");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "delete-dialog-icon");
        builder.AddAttribute(4, "aria-hidden", "true");
        builder.OpenComponent<MudIcon>(5);
        builder.AddComponentParameter(6, "Icon", TrashIcon);
        builder.CloseComponent();
        builder.CloseElement();

        // Constant markup is inserted as raw HTML, while the message text below goes through
        // AddContent and is rendered as encoded text.
        builder.AddMarkupContent(7, "<div class=\"delete-dialog-copy\"><h2>Удалить сообщение?</h2>\n<p>Оно будет удалено у всех участников чата.</p></div>");
        // Closing here places the preview block after the warning div as a sibling, not inside it.
        builder.CloseElement();

        // Read once, because each access to Preview trims and slices the text again.
        var preview = Preview;
        if (!string.IsNullOrWhiteSpace(preview))
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "message-preview");

            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "preview-kind");
            builder.AddContent(12, Kind);
            builder.CloseElement();

            // Puts whitespace between the kind label and the preview text.
            builder.AddMarkupContent(13, "\n");

            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "preview-text");
            builder.AddContent(16, preview);
            builder.CloseElement();

            builder.CloseElement();
        }
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Text);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Отмена")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(4);
        builder.AddComponentParameter(5, "Variant", Variant.Text);
        builder.AddComponentParameter(6, "Color", Color.Error);
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Удалить")));
        builder.CloseComponent();
    }

    private void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// Ok(true) tells the caller to go ahead with deletion, since the dialog deletes nothing
    /// itself.
    /// </summary>
    private void Confirm() => MudDialog.Close(DialogResult.Ok(true));
}
