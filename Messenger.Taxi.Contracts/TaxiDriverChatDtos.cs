/*
 * Records deliver a chat card between passenger and driver and describe an order's chat session.
 */
namespace Messenger.Taxi.Contracts;

public sealed record DeliverTaxiChatCardRequest(
    Guid CardId,
    Guid PassengerUserId,
    Guid DriverUserId,
    string Text,
    string Payload,
    Guid OrderId);

public sealed record TaxiChatSessionDto(
    Guid OrderId,
    Guid ConversationId,
    bool CanSend,
    string? OtherDisplayName = null);
