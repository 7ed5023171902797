using Messenger.Client.Core;
using Messenger.Taxi.Contracts;

namespace Messenger.Client.Shared.Taxi;

/// <summary>
/// Чат поездки: заказ → беседа мессенджера (через сервис такси), её сообщения и отправка —
/// через API и хаб мессенджера.
/// </summary>
public sealed class TaxiOrderChatApi(TaxiClient taxi, HttpClient http, ChatClient chat)
{
    public Task<TaxiChatSessionDto?> SessionAsync(Guid orderId, CancellationToken ct = default) =>
        taxi.ChatSessionAsync(orderId, ct);

    /// <summary>The latest page of the conversation, oldest first.</summary>
    public async Task<IReadOnlyList<MessageDto>> MessagesAsync(Guid conversationId, CancellationToken ct = default) =>
        (await http.GetFromJsonAsync<MessagePageDto>($"/conversations/{conversationId:D}/messages", ct))?.Chunk ?? [];

    /// <summary>
    /// Connects the chat hub if no screen has yet (the ride chat can be opened directly), then
    /// joins the conversation so its messages arrive as MessageReceived.
    /// </summary>
    public async Task JoinAsync(Guid conversationId)
    {
        await chat.ConnectAsync(new Uri(http.BaseAddress!, "hubs/chat").ToString());
        await chat.JoinConversationAsync(conversationId);
    }

    public Task<MessageDto> SendAsync(Guid conversationId, string text) =>
        chat.SendMessageAsync(conversationId, Guid.NewGuid(), text);
}
