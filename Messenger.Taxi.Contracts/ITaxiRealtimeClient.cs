using System.Threading.Tasks;

namespace Messenger.Taxi.Contracts;

/// <summary>
/// Контракт realtime-канала сервиса такси.
///
/// Полезных нагрузок две, и обе — только «что изменилось», не сами данные:
/// клиент в ответ сам перечитывает то, что ему нужно.
/// </summary>
public interface ITaxiRealtimeClient
{
    /// <summary>Изменилась очередь диспетчерской.</summary>
    Task QueueChanged(TaxiQueueChangedDto change);

    /// <summary>Личный сигнал пользователю об изменении его данных.</summary>
    Task PersonalChanged(TaxiPersonalChangedDto change);
}
