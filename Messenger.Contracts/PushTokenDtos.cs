/*
 * Records for a push token registration with optional device and app version, and its reply.
 */
namespace Messenger.Contracts;

public sealed record RegisterPushTokenRequest(string Platform, string Token, Guid? DeviceId, int? AppVersionCode = null);

public sealed record PushTokenRegistrationDto(bool TransportEnabled);
