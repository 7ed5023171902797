/*
 * Asks a yes/no question through MudBlazor's dialog service and reports the answer as a bool.
 * AskAsync fills the component's parameters, opens the dialog and awaits its result. The rendered
 * buttons end that wait: Cancel cancels the dialog instance, and Confirm closes it with an Ok
 * result. MudBlazor cascades the MudDialog instance only when the dialog is opened this way, so
 * the buttons depend on being shown through the service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Messenger.Client.Shared.Components;

/// <summary>Диалог подтверждения.</summary>
public class ConfirmDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the dialog provider; without it the value stays null and Cancel or Confirm
    /// cannot close anything.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter, EditorRequired] public string Title { get; set; } = string.Empty;

    [Parameter, EditorRequired] public string Message { get; set; } = string.Empty;

    /// <summary>
    /// AskAsync always passes its own text, so this default applies only when the component is used
    /// directly.
    /// </summary>
    [Parameter, EditorRequired] public string ConfirmText { get; set; } = "Продолжить";

    /// <summary>Опасное действие (очистка истории, удаление у всех) — кнопка в цвете ошибки.</summary>
    [Parameter] public bool Dangerous { get; set; }

    /// <summary>Открывает диалог и возвращает, подтвердил ли пользователь.</summary>
    public static async Task<bool> AskAsync(
        IDialogService dialogs, string title, string message, string confirmText, bool dangerous = false)
    {
        DialogParameters<ConfirmDialog> parameters = new()
        {
            { x => x.Title, title },
            { x => x.Message, message },
            { x => x.ConfirmText, confirmText },
            { x => x.Dangerous, dangerous },
        };
        // A full-width dialog capped at the extra-small maximum width.
        DialogOptions options = new() { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true };

        // The dialog's own title is left empty because Title is drawn inside the content instead.
        var dialog = await dialogs.ShowAsync<ConfirmDialog>(string.Empty, parameters, options);
        var result = await dialog.Result;
        // A null result and a cancelled dialog both count as a refusal. Only a close that is not
        // cancelled, as Confirm does, returns true.
        return result is not null && !result.Canceled;
    }

    private void Cancel() => MudDialog.Cancel();
    private void Confirm() => MudDialog.Close(DialogResult.Ok(true));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(2, "div");
            content.AddAttribute(3, "class", "pa-2");
            content.OpenComponent<MudText>(4);
            content.AddComponentParameter(5, "Typo", Typo.h6);
            content.AddComponentParameter(6, "GutterBottom", true);
            content.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8, Title)));
            content.CloseComponent();
            content.OpenComponent<MudText>(10);
            content.AddComponentParameter(11, "Typo", Typo.body2);
            content.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(13, Message)));
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.AddAttribute(14, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(15);
            actions.AddComponentParameter(16, "Variant", Variant.Text);
            actions.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, "Отмена")));
            actions.CloseComponent();
            actions.OpenComponent<MudButton>(21);
            actions.AddComponentParameter(22, "Variant", Variant.Text);
            // Dangerous only changes the confirm button's colour; the action and the result stay
            // the same.
            actions.AddComponentParameter(23, "Color", Dangerous ? Color.Error : Color.Primary);
            actions.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
            actions.AddAttribute(25, "ChildContent", (RenderFragment)(text => text.AddContent(26, ConfirmText)));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
