namespace Messenger.Taxi.Contracts;

/// <summary>
/// Сводка за смену: общий счётчик заказов, раскладка по исходам, статистика по водителям
/// и по направлениям.
/// </summary>
public sealed record TaxiShiftReportDto(
    DateTimeOffset From,
    DateTimeOffset To,
    int Total,
    int Completed,
    int NoDriver,
    int Cancelled,
    int ByDispatcher,
    double? AverageSecondsToAccept,
    decimal Revenue,
    decimal Commission,
    double? AverageRating,
    IReadOnlyList<TaxiDriverStatsDto> Drivers,
    IReadOnlyList<TaxiDirectionStatsDto> Directions);
