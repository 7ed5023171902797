using System.Net;
using Messenger.Client.Core;
using Messenger.Client.Shared.Services;
using Messenger.Taxi.Contracts;

namespace Messenger.Client.Shared.Taxi;

/// <summary>
/// Смена водителя: выйти на линию, обновлять очередь, принимать заказы и довести их до
/// конца.
/// </summary>
public sealed class DriverShift
{
    /// <summary>
    /// Период обновления очереди, предложения и заказа. Совпадает с
    /// <see cref="PassengerRide.PollInterval"/>.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    /// <summary>Не чаще этого шлём координаты вместе с тактом обновления.</summary>
    private static readonly TimeSpan HeartbeatInterval = PollInterval - TimeSpan.FromSeconds(1);

    private readonly TaxiClient client;
    private readonly TimeProvider timeProvider;
    private readonly IDriverShiftRuntime? runtime;
    private readonly IChatLocationService? locations;

    private DateTimeOffset _lastHeartbeat = DateTimeOffset.MinValue;
    private int _generation;
    private int _refreshing;
    private int _acting;

    public DriverShift(TaxiClient client, TimeProvider timeProvider,
        IDriverShiftRuntime? runtime = null, IChatLocationService? locations = null)
    {
        this.client = client;
        this.timeProvider = timeProvider;
        this.runtime = runtime;
        this.locations = locations;
        Countdown = new OfferCountdown(timeProvider);
    }

    /// <summary>Доска очереди; <c>Me</c> — моё место в ней, если я на линии.</summary>
    public TaxiQueueBoardDto? Board { get; private set; }

    /// <summary>Предложенный мне заказ и отсчёт времени на ответ.</summary>
    public OfferCountdown Countdown { get; }

    /// <summary>Мой заказ в работе. Null — ни подачи, ни поездки.</summary>
    public TaxiDriverOrderDto? Order { get; private set; }

    public string? Error { get; private set; }
    public bool Busy { get; private set; }

    /// <summary>На линии — у меня есть место в очереди.</summary>
    public bool OnLine => Board?.Me is not null;

    /// <summary>
    /// Сняли с линии, пока смена шла: в прошлый такт моё место в очереди было, теперь его нет.
    /// Сбрасывается при входе на линию и уходе с неё.
    /// </summary>
    public bool Dropped { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// Один такт обновления: при необходимости шлёт координаты, затем читает очередь,
    /// предложение и заказ.
    /// </summary>
    public async Task RefreshAsync(Guid queueId, CancellationToken ct = default)
    {
        // Overlapping ticks are dropped, not queued: a second call while one is in flight returns
        // at once and raises no Changed.
        if (Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0)
        {
            return;
        }

        // ActAsync also bumps _generation, so a tick whose reply lands after an action has started
        // is discarded. A stale board or order never overwrites what the action just set.
        var generation = ++_generation;
        try
        {
            var now = timeProvider.GetUtcNow();
            // HeartbeatInterval is 4 s against a 5 s poll, so a tick that fires a little early
            // still sends coordinates. For example, with ticks at 0 s and 4.9 s, 4.9 ≥ 4 passes,
            // where a 5 s threshold would skip it.
            if (OnLine && now - _lastHeartbeat >= HeartbeatInterval)
            {
                // The time is stamped before the call, so a failed heartbeat still waits a full
                // interval before the next try.
                _lastHeartbeat = now;
                var coords = await TryLocateAsync(ct);
                // If this throws, the shift read below is skipped for this tick and the error is
                // reported by the catch.
                await client.HeartbeatAsync(queueId, coords.Latitude, coords.Longitude, ct);
            }

            var shift = await client.ShiftAsync(queueId, ct);
            // A null reply keeps the previous state, but Changed still fires from finally.
            if (generation != _generation || shift is null)
            {
                return;
            }

            var board = shift.Board;
            var offer = shift.Offer;
            var mine = shift.Order;
            // Dropped turns on only when the last board had my place and a non-null new board
            // lacks it. A null board leaves the flag as it was.
            if (Board?.Me is not null && board is not null && board.Me is null)
            {
                Dropped = true;
            }
            else if (board?.Me is not null)
            {
                Dropped = false;
            }

            Board = board;
            Countdown.Start(offer);
            Order = mine;
            Error = null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // The error is shown only if no newer tick or action has started since.
            if (generation == _generation)
            {
                Error = ex is HttpRequestException { StatusCode: { } status }
                    ? Describe(status)
                    : "Нет связи с сервером.";
            }
        }
        finally
        {
            // The guard is released before Changed, so a handler may start the next refresh
            // without being skipped.
            Volatile.Write(ref _refreshing, 0);
            Changed?.Invoke();
        }
    }

    /// <summary>Поддерживает ли платформа работу смены в фоне.</summary>
    public bool BackgroundSupported => runtime?.IsSupported ?? false;

    /// <summary>
    /// Стоянка обязательна, я в очереди, но не на стоянке.
    /// </summary>
    public bool OffStand
    {
        get
        {
            // Board is read once, so both checks see the same object even if a refresh replaces
            // it.
            var board = Board;
            return board is { StandRequired: true, Me: { } me } && !me.AtStand;
        }
    }

    /// <summary>Координаты для такта; сбой геолокации наружу не вываливается.</summary>
    private async Task<(double? Latitude, double? Longitude)> TryLocateAsync(CancellationToken ct)
    {
        if (locations is null)
        {
            return (null, null);
        }

        try
        {
            var sample = await locations.GetCurrentAsync(ct);
            return (sample?.Latitude, sample?.Longitude);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Нет геолокации, разрешения или фикса — такт уходит без координат.
            return (null, null);
        }
    }

    public Task JoinAsync(Guid queueId, CancellationToken ct = default) => ActAsync(async () =>
    {
        // The flag is cleared up front, so an old drop notice is not shown while joining.
        Dropped = false;
        Board = await client.JoinAsync(queueId, ct);
        Countdown.Start(await client.MyOfferAsync(ct));
        // The background runtime starts only after the join and offer read succeed. If either
        // throws, it is not started.
        if (runtime is not null)
        {
            await runtime.StartAsync(queueId);
        }
    }, conflict: "Вы уже на линии в другом городе. Сначала уйдите с линии там.");

    public Task LeaveAsync(Guid queueId, CancellationToken ct = default) => ActAsync(async () =>
    {
        Dropped = false;
        await client.LeaveAsync(queueId, ct);
        Board = await client.BoardAsync(queueId, ct);
        Countdown.Stop();
        if (runtime is not null)
        {
            await runtime.StopAsync();
        }
    });

    public Task AcceptAsync(CancellationToken ct = default)
    {
        // The offer is captured before the action runs. With no offer this is a no-op that sets no
        // Error and raises no Changed.
        var offer = Countdown.Offer;
        return offer is null
            ? Task.CompletedTask
            : ActAsync(async () =>
            {
                Order = await client.AcceptAsync(offer.Id, ct);
                Countdown.Stop();
            });
    }

    public Task CompleteAsync(Guid queueId, decimal fare, CancellationToken ct = default)
    {
        var order = Order;
        return order is null ? Task.CompletedTask : ActAsync(async () =>
        {
            await client.CompleteAsync(order.OrderId, fare, ct);
            // Order is cleared only after the server confirms completion. If the board read then
            // fails, Order stays null and Error is set.
            Order = null;
            Board = await client.BoardAsync(queueId, ct);
        });
    }

    /// <summary>«Я выезжаю» к пассажиру.</summary>
    public Task MarkArrivingAsync(CancellationToken ct = default) =>
        AdvanceAsync((id, token) => client.MarkArrivingAsync(id, token), ct);

    /// <summary>«Я на месте» — жду пассажира.</summary>
    public Task MarkArrivedAsync(CancellationToken ct = default) =>
        AdvanceAsync((id, token) => client.MarkArrivedAsync(id, token), ct);

    /// <summary>Начать поездку.</summary>
    public Task StartRideAsync(CancellationToken ct = default) =>
        AdvanceAsync((id, token) => client.StartRideAsync(id, token), ct);

    /// <summary>Отмена заказа водителем.</summary>
    public Task CancelOrderAsync(Guid queueId, CancellationToken ct = default)
    {
        var order = Order;
        return order is null ? Task.CompletedTask : ActAsync(async () =>
        {
            await client.CancelByDriverAsync(order.OrderId, ct);
            Order = null;
            Board = await client.BoardAsync(queueId, ct);
        });
    }

    /// <summary>Явный отказ от предложения.</summary>
    public Task DeclineAsync(CancellationToken ct = default)
    {
        var offer = Countdown.Offer;
        return offer is null
            ? Task.CompletedTask
            : ActAsync(async () =>
            {
                Board = await client.DeclineAsync(offer.Id, ct);
                Countdown.Stop();
            });
    }

    private Task AdvanceAsync(Func<Guid, CancellationToken, Task<TaxiDriverOrderDto?>> action, CancellationToken ct)
    {
        var order = Order;
        return order is null
            ? Task.CompletedTask
            : ActAsync(async () => Order = await action(order.OrderId, ct));
    }

    /// <summary>
    /// `conflict` — свой текст для 409 у отдельного действия; остальное описывает общий
    /// <see cref="Describe"/>.
    /// </summary>
    private async Task ActAsync(Func<Task> action, string? conflict = null)
    {
        // A second action while one runs is dropped silently. Busy and Error stay with the first
        // action.
        if (Interlocked.CompareExchange(ref _acting, 1, 0) != 0)
        {
            return;
        }

        Busy = true;
        // Invalidates any refresh in flight, so its reply cannot undo this action's result.
        _generation++;
        Changed?.Invoke();
        try
        {
            await action();
            Error = null;
        }
        catch (HttpRequestException ex)
        {
            // The per-action text replaces only 409. Every other status uses the shared Describe.
            Error = conflict is not null && ex.StatusCode == HttpStatusCode.Conflict
                ? conflict
                : Describe(ex.StatusCode);
        }
        catch (TaskCanceledException)
        {
            // This is also hit when ct is cancelled, not only on timeout. Other exceptions
            // propagate, but finally still clears Busy and the guard.
            Error = "Сервер не ответил вовремя.";
        }
        finally
        {
            Busy = false;
            Volatile.Write(ref _acting, 0);
            Changed?.Invoke();
        }
    }

    private static string Describe(HttpStatusCode? status) => status switch
    {
        HttpStatusCode.Conflict => "Заказ уже ушёл другому.",
        HttpStatusCode.Forbidden => "Вы не заведены водителем в этом таксопарке или доступ закрыт — обратитесь к диспетчеру.",
        HttpStatusCode.NotFound => "Предложение больше не действует.",
        HttpStatusCode.TooManyRequests => "Слишком часто — подождите немного.",
        _ => "Не удалось выполнить действие.",
    };
}
