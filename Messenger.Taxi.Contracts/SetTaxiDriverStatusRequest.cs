/*
 * Asks to block or unblock a driver; the reason may be null.
 */
namespace Messenger.Taxi.Contracts;

public sealed record SetTaxiDriverStatusRequest(bool Blocked, string? Reason);
