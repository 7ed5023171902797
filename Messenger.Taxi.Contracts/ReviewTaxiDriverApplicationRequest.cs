/*
 * Carries the reason text given when a driver application is reviewed.
 */
namespace Messenger.Taxi.Contracts;

public sealed record ReviewTaxiDriverApplicationRequest(string Reason);
