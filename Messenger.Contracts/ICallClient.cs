namespace Messenger.Contracts;

/// <summary>Сигнальный канал звонков: сюда идут только SDP/ICE.</summary>
public interface ICallClient
{
    /// <summary>
    /// callId ties the later answer, ICE candidates and end events to this offer.
    /// </summary>
    Task IncomingCall(Guid fromUserId, string fromName, string callId, string sdpOffer, bool isVideo);

    Task CallAnswered(Guid fromUserId, string callId, string sdpAnswer);

    Task RemoteIceCandidate(Guid fromUserId, string callId, string candidate);

    Task CallEnded(Guid fromUserId, string callId, string reason);

    // Собеседник отклонил звонок.
    Task CallRejected(Guid fromUserId, string callId, string reason);

    // Звонок закрыт в другом сеансе этого же аккаунта.
    Task CallHandledElsewhere(string callId, string outcome, string byConnectionId, string viaLabel);

    // Повторные переговоры: isOffer различает, предложение в sdp или ответ.
    Task CallRenegotiated(Guid fromUserId, string callId, string sdp, bool isOffer);
}
