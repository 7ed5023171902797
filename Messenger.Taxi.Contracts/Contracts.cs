namespace Messenger.Taxi.Contracts;

/// <summary>
/// Пользователь управляющей консоли ожидает, что свой ручной повтор можно
/// идентифицировать в таймлайне.
/// </summary>
public sealed record RetryTaxiOutboxRequest(string Channel, string Reason);

/// <summary>
/// Водитель видит свою позицию в очереди и признак «на стоянке» — именно от
/// этого признака зависит, получит ли он заказы по этой очереди.
/// </summary>
public sealed record TaxiQueueMemberDto(
    Guid EntryId,
    Guid DriverId,
    string DisplayName,
    long Ticket,
    int Position,
    string State,
    DateTimeOffset JoinedAt,
    bool AtStand);

/// <summary>
/// Диспетчерская доска. <paramref name="Me"/> присутствует только когда
/// запрос вошёл в роль водителя — аноним и другие клиенты диспетчерская
/// не должны видеть свою «запись».
/// </summary>
public sealed record TaxiQueueBoardDto(
    Guid QueueId,
    string Code,
    string Name,
    long Sequence,
    IReadOnlyList<TaxiQueueMemberDto> Members,
    TaxiQueueMemberDto? Me,
    bool StandRequired);

/// <summary>
/// Срез смены для водителя, пришедшего из приложения: очередь,
/// висящее предложение и выданный заказ читаются одним ответом, чтобы
/// экран не собирал свой вид из трёх независимых таймлайнов, которые
/// между собой не синхронизированы.
/// </summary>
public sealed record TaxiDriverShiftDto(
    TaxiQueueBoardDto? Board,
    TaxiOfferDto? Offer,
    TaxiDriverOrderDto? Order);

/// <summary>
/// Текущая широта и долгота водителя. Оба поля необязательны, поэтому
/// «не знаю» никогда не превращается в нулевую точку на карте.
/// </summary>
public sealed record TaxiHeartbeatRequest(double? Latitude, double? Longitude);
