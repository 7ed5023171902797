namespace Messenger.Client.Shared.Calls;

/// <summary>
/// Состояние звонка на этом устройстве — без IJSRuntime и без SignalR, чтобы его
/// можно было проверять юнит-тестами.
///
/// Совпадение по <see cref="Id"/> — ordinal, с учётом регистра.
/// </summary>
public sealed class CallSession
{
    public CallState State { get; private set; }

    /// <summary>Идентификатор текущего звонка; пустая строка — звонка нет.</summary>
    public string Id { get; private set; } = "";

    public Guid PeerId { get; private set; }

    public bool IsActive => State is not CallState.Idle;

    /// <summary>
    /// An empty Id never matches, so no call id matches an idle session.
    /// </summary>
    public bool SameId(string callId) => !string.IsNullOrEmpty(Id) && string.Equals(Id, callId, StringComparison.Ordinal);

    public bool Owns(Guid peerId, string callId) => IsActive && PeerId == peerId && SameId(callId);

    /// <summary>
    /// Unlike the two-argument Owns, this checks the exact state rather than just any non-idle one.
    /// </summary>
    public bool Owns(Guid peerId, string callId, CallState expected) => State == expected && PeerId == peerId && SameId(callId);

    public bool IsIn(CallState expected, string callId) => State == expected && SameId(callId);

    /// <summary>
    /// Claim does not change State; callers set it separately with Enter.
    /// </summary>
    public void Claim(Guid peerId, string callId)
    {
        PeerId = peerId;
        Id = callId;
    }

    /// <summary>
    /// Переводит сессию в состояние <paramref name="state"/>.
    /// </summary>
    public void Enter(CallState state) => State = state;

    public string Finish()
    {
        // The id is read before clearing, so the caller can still report which call ended.
        var ended = Id;
        State = CallState.Idle;
        Id = "";
        PeerId = Guid.Empty;
        return ended;
    }
}
