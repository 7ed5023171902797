/*
 * Renders the message input and one round button next to it, reading and writing the text through
 * the shared MessageComposer. Each edit is stored in Composer.Text before OnTextChanged runs, and
 * key presses are passed on to OnKeyPressed. The button is chosen again on every render. With no
 * text and no edit in progress it is the record button; otherwise it is the send or save button.
 * Connected gates both buttons, while Sending also disables the submit button and adds the sending
 * class.
 */
using Messenger.Client.Shared.Chat;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Messenger.Client.Shared.Components;

/// <summary>Поле ввода и круглая кнопка отправки/записи.</summary>
public class ComposerField : ComponentBase
{
    /// <summary>
    /// SVG markup for the record button, shown only while the field is empty and no message is
    /// being edited.
    /// </summary>
    private const string MicrophoneIcon =
        "<path d=\"M12 14c1.66 0 3-1.34 3-3V5c0-1.66-1.34-3-3-3S9 3.34 9 5v6c0 1.66 1.34 3 3 3zm5.91-3c-.49 0-.9.36-.98.85C16.52 14.2 14.47 16 12 16s-4.52-1.8-4.93-4.15c-.08-.49-.49-.85-.98-.85-.61 0-1.09.54-1 1.14.49 3 2.89 5.35 5.91 5.78V20c0 .55.45 1 1 1s1-.45 1-1v-2.08c3.02-.43 5.42-2.78 5.91-5.78.1-.6-.39-1.14-1-1.14z\"/>";

    /// <summary>
    /// Used on the submit button while a new message is being written.
    /// </summary>
    private const string SendIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3.4 20.4l17.45-7.48c.81-.35.81-1.49 0-1.84L3.4 3.6c-.66-.29-1.39.2-1.39.91L2 9.12c0 .5.37.93.87.99L17 12 2.87 13.88c-.5.07-.87.5-.87 1l.01 4.61c0 .71.73 1.2 1.39.91z\"/>";

    /// <summary>
    /// Replaces SendIcon on the submit button while Composer.IsEditing is true.
    /// </summary>
    private const string SaveIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9 16.17L5.53 12.7c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41l4.18 4.18c.39.39 1.02.39 1.41 0L20.29 7.71c.39-.39.39-1.02 0-1.41-.39-.39-1.02-.39-1.41 0L9 16.17z\"/>";

    [Parameter, EditorRequired] public MessageComposer Composer { get; set; } = null!;

    [Parameter] public bool Connected { get; set; }

    [Parameter] public bool Sending { get; set; }

    [Parameter] public Action? OnTextChanged { get; set; }

    [Parameter] public Func<KeyboardEventArgs, Task>? OnKeyPressed { get; set; }

    [Parameter] public EventCallback OnSend { get; set; }

    [Parameter] public EventCallback OnStartRecording { get; set; }

    /// <summary>
    /// With no handler set, edits still reach the composer but nothing else is notified.
    /// </summary>
    private void TextChanged() => OnTextChanged?.Invoke();

    /// <summary>
    /// Falls back to a completed task when no handler is set, so the key-down callback always has a
    /// task to await.
    /// </summary>
    private Task KeyDown(KeyboardEventArgs e) => OnKeyPressed?.Invoke(e) ?? Task.CompletedTask;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field");
        builder.OpenComponent<MudTextField<string>>(2);
        builder.AddComponentParameter(3, "Placeholder", "Сообщение…");
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Margin", Margin.Dense);
        // Immediate: the text reaches the composer on every keystroke, so the send button
        // appears while typing and Enter sends what is typed (AutoGrow is Sizing in MudBlazor 9).
        builder.AddComponentParameter(6, "Immediate", true);
        builder.AddComponentParameter(7, "Lines", 1);
        builder.AddComponentParameter(8, "Sizing", InputSizing.Auto);
        builder.AddComponentParameter(9, "MaxLines", 5);
        builder.AddComponentParameter(10, "Underline", false);
        builder.AddComponentParameter(11, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyDown));
        builder.AddComponentParameter(12, "aria-label", "Текст сообщения");
        // Value is read from the composer on each render, so text changed on Composer from outside
        // this field shows up on the next render.
        builder.AddComponentParameter(13, "Value", Composer.Text);
        // The composer is updated before TextChanged runs, so the handler sees the new text.
        // Because the callback is bound to this component, the component then re-renders and the
        // button choice below reflects the new HasText.
        builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
        {
            Composer.Text = value;
            TextChanged();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // While editing, the save button stays even if the text is emptied. The early return keeps
        // the two buttons from being rendered together.
        if (!Composer.IsEditing && !Composer.HasText)
        {
            // The two buttons use separate sequence ranges, so Blazor treats them as different
            // components and swaps one for the other instead of updating it in place.
            builder.OpenComponent<MudIconButton>(15);
            builder.AddComponentParameter(16, "Class", "send-btn");
            builder.AddComponentParameter(17, "Icon", MicrophoneIcon);
            // Wraps the parent's callback to fit the button's MouseEventArgs click signature; the
            // click arguments are not passed on.
            builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnStartRecording));
            builder.AddComponentParameter(19, "Disabled", !Connected);
            builder.AddComponentParameter(20, "title", "Записать голосовое");
            builder.AddComponentParameter(21, "aria-label", "Записать голосовое сообщение");
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudIconButton>(22);
        builder.AddComponentParameter(23, "Class", "send-btn " + (Sending ? "sending" : ""));
        builder.AddComponentParameter(24, "Icon", Composer.IsEditing ? SaveIcon : SendIcon);
        builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSend));
        // Disabled while a send is in flight, so repeated clicks cannot start another submit while
        // one is still running.
        builder.AddComponentParameter(26, "Disabled", !Connected || Sending);
        // Only the send/save button carries this attribute; the record button never does.
        builder.AddComponentParameter(27, "data-composer-submit", "true");
        builder.AddComponentParameter(28, "title", Composer.IsEditing ? "Сохранить изменения" : "Отправить");
        builder.AddComponentParameter(29, "aria-label", Composer.IsEditing ? "Сохранить изменения" : "Отправить сообщение");
        builder.CloseComponent();
    }
}
