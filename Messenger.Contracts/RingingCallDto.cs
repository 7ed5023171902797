namespace Messenger.Contracts;

/// <summary>A call that is ringing for this account now, with what the IncomingCall event carries.</summary>
public sealed record RingingCallDto(Guid FromUserId, string FromName, string CallId, string SdpOffer, bool IsVideo);
