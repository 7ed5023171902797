using Messenger.Contracts;

namespace Messenger.Client.Shared.Chat;

/// <summary>Snapshot of what to submit from the composer's current state.</summary>
/// <param name="Action"><see cref="ComposerAction.Send"/> creates a new message;
/// <see cref="ComposerAction.Edit"/> rewrites the message identified by <paramref name="EditingId"/>.</param>
/// <param name="Text">Composer body text.</param>
/// <param name="EditingId">Target message id for an edit; <see langword="null"/> for send.</param>
/// <param name="ReplyTo">Message being replied to, if any.</param>
public readonly record struct ComposerSubmission(
    ComposerAction Action,
    string Text,
    Guid? EditingId,
    MessageDto? ReplyTo);
