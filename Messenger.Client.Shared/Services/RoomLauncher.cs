namespace Messenger.Client.Shared.Services;

/// <summary>
/// Relays a request to join a conversation's room to whoever subscribes.
/// </summary>
public sealed class RoomLauncher
{
    /// <summary>
    /// With several subscribers Invoke returns only the last handler's task; the others are not
    /// awaited.
    /// </summary>
    public event Func<Guid, string, Task>? RoomRequested;

    public Task JoinAsync(Guid conversationId, string title)
        => RoomRequested?.Invoke(conversationId, title) ?? Task.CompletedTask;
}
