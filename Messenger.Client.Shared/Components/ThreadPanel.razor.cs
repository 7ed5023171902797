/*
 * Turns the typed draft into a reply to the thread's root message. The reply goes out through
 * ChatClient, and the message it returns is handed to the owner through OnSent. The _sending flag,
 * set only in SendAsync and cleared in its finally, keeps a second send from starting while one is
 * still awaiting.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Messenger.Client.Core;
using Messenger.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Messenger.Client.Shared.Components;

/// <summary>
/// Правая панель треда: корневое сообщение, список ответов (oldest-first —
/// ответ добавляется внизу, как в <c>ChatView</c>) и поле отправки
/// ответа. Само отправляет ответ через <see cref="ChatClient.SendReplyAsync"/>;
/// готовое сообщение отдаёт наверх (<see cref="OnSent"/>) — владелец решает,
/// добавлять ли в <c>Replies</c>.
/// </summary>
public partial class ThreadPanel
{
    [Parameter, EditorRequired] public Guid ConversationId { get; set; }
    [Parameter, EditorRequired] public MessageDto Root { get; set; } = null!;
    [Parameter] public IReadOnlyList<MessageDto> Replies { get; set; } = System.Array.Empty<MessageDto>();
    [Parameter] public bool Loading { get; set; }
    [Parameter] public bool Connected { get; set; }
    [Parameter] public Guid UserId { get; set; }
    [Parameter, EditorRequired] public Func<Guid, string> MemberName { get; set; } = _ => "";
    [Parameter, EditorRequired] public Func<Guid, IReadOnlyList<ReactionDto>> Reactions { get; set; } = _ => System.Array.Empty<ReactionDto>();

    [Parameter] public EventCallback<(Guid MessageId, string Emoji)> OnReact { get; set; }
    [Parameter] public EventCallback<MessageDto> OnDownload { get; set; }
    [Parameter] public EventCallback<MessageDto> OnOpenMedia { get; set; }
    [Parameter] public EventCallback<MessageDto> OnOpenLocation { get; set; }
    [Parameter] public EventCallback<MessageDto> OnCallBack { get; set; }
    /// <summary>Отправлен ответ — готовое сообщение.</summary>
    [Parameter] public EventCallback<MessageDto> OnSent { get; set; }
    [Parameter] public bool Closing { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ChatClient Chat { get; set; } = null!;

    private string _draft = "";
    private bool _sending;

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // Shift+Enter is left to the input, so only plain Enter sends.
        if (e.Key == "Enter" && !e.ShiftKey)
            await SendAsync();
    }

    private async Task SendAsync()
    {
        // A call made while a send is still awaiting is dropped, so pressing Enter twice quickly
        // gives one reply. Blank or whitespace-only drafts are ignored.
        if (_sending || string.IsNullOrWhiteSpace(_draft)) return;
        var text = _draft.Trim();
        // The draft is cleared before the await, so the input empties at once; the catch puts the
        // text back if sending fails.
        _draft = "";
        _sending = true;
        // Cancellation propagates without restoring the draft or showing a warning. The finally
        // still resets _sending, so later sends are not blocked.
        try
        {
            // A new Guid is made on every call, so a retry after a failure sends a different one.
            var msg = await Chat.SendReplyAsync(ConversationId, Guid.NewGuid(), text, null, Root.Id);
            // If the owner's handler throws, the catch below also runs, restoring the draft and
            // showing the warning.
            await OnSent.InvokeAsync(msg);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _draft = text; // не теряем набранное
            Snackbar.Add("Не удалось отправить сообщение в тред", Severity.Warning);
        }
        finally { _sending = false; }
    }
}
