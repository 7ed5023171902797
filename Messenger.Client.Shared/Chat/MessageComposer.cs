using Messenger.Contracts;

namespace Messenger.Client.Shared.Chat;

/// <summary>
/// The composer's state shared by the field and its owner: the text, and whether it is a new
/// message, a reply or an edit.
/// </summary>
public sealed class MessageComposer
{
    public string Text { get; set; } = "";
    public bool HasText => !string.IsNullOrWhiteSpace(Text);
    public ComposerAction Action { get; private set; } = ComposerAction.Send;
    public Guid? EditingId { get; private set; }
    public MessageDto? ReplyTo { get; private set; }
    public bool IsEditing => Action == ComposerAction.Edit;

    public void BeginReply(MessageDto message)
    {
        Action = ComposerAction.Reply;
        ReplyTo = message;
        EditingId = null;
    }

    public void BeginEdit(MessageDto message)
    {
        Action = ComposerAction.Edit;
        EditingId = message.Id;
        ReplyTo = null;
        Text = message.Content;
    }

    /// <summary>Back to a new empty message.</summary>
    public void Reset()
    {
        Action = ComposerAction.Send;
        EditingId = null;
        ReplyTo = null;
        Text = "";
    }

    /// <summary>What to submit, with the text trimmed.</summary>
    public ComposerSubmission Snapshot() => new(Action, Text.Trim(), EditingId, ReplyTo);
}
