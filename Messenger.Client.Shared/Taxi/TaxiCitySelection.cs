using Messenger.Client.Core;
using Messenger.Taxi.Contracts;

namespace Messenger.Client.Shared.Taxi;

/// <summary>
/// Выбранный город (очередь диспетчерской), общий для экранов пассажира и водителя в пределах
/// области; список городов читается один раз.
/// </summary>
public sealed class TaxiCitySelection(TaxiClient client)
{
    public IReadOnlyList<TaxiCityDto> Cities { get; private set; } = [];
    public TaxiCityDto? Selected { get; private set; }
    public event Action? Changed;

    public async Task<IReadOnlyList<TaxiCityDto>> LoadAsync(CancellationToken ct = default)
    {
        if (Cities.Count == 0) Cities = await client.CitiesAsync(ct);
        return Cities;
    }

    public void Select(TaxiCityDto city)
    {
        Selected = city;
        Changed?.Invoke();
    }
}
