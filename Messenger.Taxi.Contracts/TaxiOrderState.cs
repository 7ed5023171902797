namespace Messenger.Taxi.Contracts;

/// <summary>
/// Состояния заказа такси — текст, который сервер пишет в TaxiOrderDto.State и
/// TaxiDriverOrderDto.State. Константы, чтобы по ним можно было сопоставлять с образцом.
/// </summary>
public static class TaxiOrderState
{
    public const string Searching = "Searching";
    public const string Offered = "Offered";
    public const string Accepted = "Accepted";
    public const string Arriving = "Arriving";
    /// <summary>Водитель на месте подачи.</summary>
    public const string Waiting = "Waiting";
    public const string InProgress = "InProgress";
    public const string Completed = "Completed";
    public const string NoDriver = "NoDriver";
    public const string CancelledByPassenger = "CancelledByPassenger";
    public const string CancelledByDriver = "CancelledByDriver";
    public const string CancelledByDispatcher = "CancelledByDispatcher";
}
