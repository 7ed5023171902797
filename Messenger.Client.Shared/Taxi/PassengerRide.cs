/*
 * Keeps one passenger's taxi order in step with the server through TaxiClient. Reads
 * (RestoreAsync, RefreshAsync, WakeAsync) replace Order with what the server returns, and
 * RefreshAsync and WakeAsync are throttled by Due. Writes run through ActAsync, which sets Busy,
 * records Error from the HTTP status and raises Changed. A shared _generation counter is bumped by
 * every read, every action and Reset, so a read that finishes after any of them started throws its
 * response away.
 */
using System.Net;
using Messenger.Client.Core;
using Messenger.Taxi.Contracts;

namespace Messenger.Client.Shared.Taxi;

/// <summary>
/// Заказ пассажира: поиск водителя, опрос состояния, оценка, отмена.
/// </summary>
public sealed class PassengerRide
{
    /// <summary>Темп опроса.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    /// <summary>Состояния закрытого заказа.</summary>
    private static readonly string[] Closed =
    [
        TaxiOrderState.Completed, TaxiOrderState.NoDriver,
        TaxiOrderState.CancelledByPassenger, TaxiOrderState.CancelledByDriver, TaxiOrderState.CancelledByDispatcher,
    ];
    private readonly TaxiClient client;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// A read remembers the value it set and keeps its reply only if nothing has bumped the counter
    /// since. For example, RestoreAsync sets it to 4, then CancelAsync moves it to 5, so the late
    /// restore reply is dropped.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Survives a failed OrderAsync so that a retry sends the same request id. It is cleared after
    /// a successful create or by Reset.
    /// </summary>
    private Guid? _pendingRequestId;
    /// <summary>
    /// Starts at MinValue so the first Due check always passes.
    /// </summary>
    private DateTimeOffset _lastRead = DateTimeOffset.MinValue;

    public PassengerRide(TaxiClient client, TimeProvider timeProvider)
    {
        this.client = client;
        this.timeProvider = timeProvider;
        Directions = Array.Empty<TaxiDirectionDto>();
    }

    /// <summary>Мой заказ. Null — заказа нет.</summary>
    public TaxiOrderDto? Order { get; private set; }

    public string? Error { get; private set; }
    public bool Busy { get; private set; }

    /// <summary>Есть заказ, который ещё идёт: в поиске или в дороге.</summary>
    public bool Active => Order is not null && !Array.Exists(Closed, s => s == Order.State);

    public TaxiOrderDriverDto? Driver => Order?.Driver;

    /// <summary>Доступные направления — их выбирает пассажир. Заказ работает и без них.</summary>
    public IReadOnlyList<TaxiDirectionDto> Directions { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// Поднять заказ при возврате на экран, но не чаще <see cref="MinReadInterval"/>.
    /// </summary>
    public Task WakeAsync(CancellationToken ct = default) => Due(MinReadInterval) ? RestoreAsync(ct) : Task.CompletedTask;

    /// <summary>
    /// Пора ли читать снова: не чаще <paramref name="interval"/>; при «да» отмечает время чтения.
    /// </summary>
    private bool Due(TimeSpan interval)
    {
        var now = timeProvider.GetUtcNow();
        if (now - _lastRead < interval)
        {
            return false;
        }

        // The time is stamped before the read, so a failed read still counts. With MinReadInterval
        // of 2.5 s (half of PollInterval), a call at 0 s reads, a call at 2 s is skipped and a
        // call at 2.5 s reads again.
        _lastRead = now;
        return true;
    }

    /// <summary>
    /// Поднять свой заказ при входе в экран — заказ лежит на сервере.
    /// </summary>
    public async Task RestoreAsync(CancellationToken ct = default)
    {
        // Taking a new generation makes any older read still in flight stale, so its reply cannot
        // overwrite this one.
        var generation = ++_generation;
        try
        {
            var order = await client.MyOrderAsync(ct);
            // Reset, an action or a newer read started meanwhile. The reply is stale and is
            // dropped without touching Error or raising Changed.
            if (generation != _generation)
            {
                return;
            }

            Order = order;
            Error = null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            if (generation == _generation)
            {
                // A failure with an HTTP status is worded by the status-based Describe. A
                // TaskCanceledException, or an HttpRequestException without a status, is shown as
                // no connection.
                Error = ex is HttpRequestException { StatusCode: { } status }
                    ? Describe(status)
                    : "Нет связи с сервером.";
            }
        }

        Changed?.Invoke();
    }

    /// <summary>Опубликованные в очереди направления — пассажир выбирает, куда едет.</summary>
    public async Task LoadDirectionsAsync(Guid queueId, CancellationToken ct = default)
    {
        // With no queue the current Directions are kept and Changed is not raised.
        if (queueId == Guid.Empty)
        {
            return;
        }

        try
        {
            // Any other exception type passes through here and leaves Directions unchanged.
            Directions = await client.DirectionsAsync(queueId, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Направления — подсказка, а не условие: нет связи или кривой формат — заказ без них.
            Directions = Array.Empty<TaxiDirectionDto>();
        }

        Changed?.Invoke();
    }

    public Task OrderAsync(Guid queueId, string pickup, string destination, string comment, Guid? directionId = null,
        double? pickupLatitude = null, double? pickupLongitude = null,
        double? destinationLatitude = null, double? destinationLongitude = null,
        CancellationToken ct = default) => ActAsync(async () =>
    {
        // Один ключ запроса на повтор того же заказа после сбоя.
        var requestId = _pendingRequestId ??= Guid.CreateVersion7();
        // Pickup is only trimmed, so it stays non-null even when blank. Destination and comment
        // become null when blank.
        Order = await client.CreateOrderAsync(new CreateTaxiOrderRequest(
            queueId, pickup.Trim(), Trim(destination), Trim(comment), directionId, requestId,
            pickupLatitude, pickupLongitude, destinationLatitude, destinationLongitude), ct);
        // This is reached only after a successful create. If the create throws, ActAsync records
        // the error and the id stays for the retry.
        _pendingRequestId = null;
    });

    public Task CancelAsync(string? reason = null, CancellationToken ct = default)
    {
        var order = Order;
        return order is null ? Task.CompletedTask : ActAsync(async () =>
        {
            // The server's copy of the cancelled order replaces the local one, including its new
            // state.
            Order = await client.CancelOrderAsync(order.Id, reason, ct);
        });
    }

    /// <summary>Оценить поездку.</summary>
    public Task RateAsync(int score, string? comment, CancellationToken ct = default)
    {
        var order = Order;
        return order is null ? Task.CompletedTask : ActAsync(async () =>
        {
            await client.RateAsync(order.Id, score, Trim(comment), ct);
            // The score is applied to a local copy instead of re-reading the order, so the UI
            // shows it at once.
            Order = order with { RatingScore = score };
        });
    }

    /// <summary>
    /// Освежить `Order`, если он есть, не чаще <see cref="MinReadInterval"/>.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var order = Order;
        if (order is null)
        {
            return;
        }

        // This shares _lastRead with WakeAsync, so a wake and a poll close together make only one
        // request.
        if (!Due(MinReadInterval))
        {
            return;
        }

        var generation = ++_generation;
        try
        {
            // Order is captured before the await, so the request is for the order that was current
            // when the poll started.
            var fresh = await client.OrderAsync(order.Id, ct);
            if (generation != _generation)
            {
                return;
            }

            Order = fresh;
            Error = null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            if (generation == _generation)
            {
                Error = ex is HttpRequestException { StatusCode: { } status }
                    ? Describe(status)
                    : "Нет связи с сервером.";
            }
        }

        Changed?.Invoke();
    }

    /// <summary>Минимальный промежуток между чтениями заказа с сервера.</summary>
    public static readonly TimeSpan MinReadInterval = PollInterval / 2;

    /// <summary>
    /// Сбросить прошлый заказ перед новым; `_generation` отсекает поздние ответы.
    /// </summary>
    public void Reset()
    {
        // Bumping the generation discards any read still in flight, so an old order cannot
        // reappear after the reset.
        _generation++;
        _pendingRequestId = null;
        Order = null;
        Error = null;
        Changed?.Invoke();
    }

    /// <summary>Место в общей очереди: «вы 3-й в очереди из 7».</summary>
    public static string? Queued(int? place, int? total)
    {
        // A missing, zero or negative place means the order is not queued, and no text is shown.
        if (place is not >= 1)
        {
            return null;
        }

        // The total is never below the place. Place 3 with total 2 gives "3 of 3", and with no
        // total given it also gives "of 3".
        var all = total is > 0 ? Math.Max(total.Value, place.Value) : place.Value;
        return place == 1
            ? "Свободных машин пока нет. Вы первый в очереди — заказ уйдёт ближайшей освободившейся."
            : $"Свободных машин пока нет. Вы {place}-й в очереди из {all}.";
    }

    /// <summary>
    /// An unknown state is shown as its raw value instead of failing.
    /// </summary>
    public static string Describe(string state) => state switch
    {
        TaxiOrderState.Searching => "Ищем водителя…",
        TaxiOrderState.Offered => "Предложили водителю",
        TaxiOrderState.Accepted => "Водитель принял заказ",
        TaxiOrderState.Arriving => "Водитель едет к вам",
        TaxiOrderState.Waiting => "Водитель на месте",
        TaxiOrderState.InProgress => "В пути",
        TaxiOrderState.Completed => "Поездка завершена",
        TaxiOrderState.NoDriver => "Свободных водителей нет",
        TaxiOrderState.CancelledByPassenger => "Вы отменили заказ",
        TaxiOrderState.CancelledByDriver => "Водитель отменил заказ",
        TaxiOrderState.CancelledByDispatcher => "Заказ снял диспетчер",
        _ => state,
    };

    /// <summary>
    /// Blank or whitespace-only input becomes null, so optional fields are sent as absent.
    /// </summary>
    private static string? Trim(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The generation is bumped before the action so that reads started earlier cannot overwrite
    /// its result. Changed fires both before and after so the UI sees Busy turn on and off.
    /// Exceptions other than the two caught ones propagate, but only after the finally block has
    /// cleared Busy.
    /// </summary>
    private async Task ActAsync(Func<Task> action)
    {
        Busy = true;
        _generation++;
        Changed?.Invoke();
        try
        {
            await action();
            Error = null;
        }
        catch (HttpRequestException ex)
        {
            Error = Describe(ex.StatusCode);
        }
        catch (TaskCanceledException)
        {
            Error = "Сервер не ответил вовремя.";
        }
        finally
        {
            Busy = false;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The 409 text covers both cases where it occurs: creating while another order is active, and
    /// cancelling too late.
    /// </summary>
    private static string Describe(HttpStatusCode? status) => status switch
    {
        HttpStatusCode.Conflict => "У вас уже есть активный заказ, либо отменять уже поздно.",
        HttpStatusCode.NotFound => "Заказ не найден.",
        HttpStatusCode.Forbidden => "Это не ваш заказ.",
        HttpStatusCode.TooManyRequests => "Слишком часто — подождите немного.",
        HttpStatusCode.BadRequest => "Проверьте адрес подачи.",
        _ => "Не удалось выполнить действие.",
    };
}
