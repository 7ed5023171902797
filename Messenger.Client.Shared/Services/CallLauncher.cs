namespace Messenger.Client.Shared.Services;

/// <summary>
/// Starts a call from a chat: a group joins the conversation's room through RoomLauncher, a direct
/// call is relayed to whoever hosts direct calls.
/// </summary>
public sealed class CallLauncher(RoomLauncher rooms)
{
    /// <summary>
    /// Raised with the peer user id and the title. With several subscribers Invoke returns only
    /// the last handler's task.
    /// </summary>
    public event Func<Guid, string, Task>? CallRequested;

    public Task StartCallAsync(Guid id, string title, bool group)
        => group
            ? rooms.JoinAsync(id, title)
            : CallRequested?.Invoke(id, title) ?? Task.CompletedTask;
}
