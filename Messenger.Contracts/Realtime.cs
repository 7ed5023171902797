/*
 * Realtime payload records: system events with optional details, and the readers of a message.
 */
using System.Text.Json.Serialization;
namespace Messenger.Contracts;

public sealed record SystemEventDto(string Kind, IReadOnlyList<Guid>? UserIds = null, string? Title = null, Guid? MessageId = null);
public sealed record MessageReadersDto(IReadOnlyList<MessageReaderDto> Readers);
