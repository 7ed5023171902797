// Part of the messenger stand-in server. Replaces the taxi service on the API origin (taxi/v1):
// one seeded queue with its directions, driver applications approved at once, the line of drivers
// with heartbeats, passengers' orders offered to the first driver on the line (the next one on
// decline or expiry), the ride's milestones and rating, and the ride chat: on accept, a messenger
// conversation of passenger and driver that the chat REST API and hub serve (the hub takes no
// messages once the order is closed). In memory behind Store.Gate; there is no taxi hub, the clients poll.
using Messenger.Taxi.Contracts;

namespace Messenger.StandIn;

/// <summary>
/// Keeps the queue, drivers and orders in locals of MapTaxi that the endpoint lambdas capture, so
/// they last as long as the app, and the handlers that read or change drivers, the line or orders
/// do so while holding Store.Gate. Offers, searches and silent drivers expire only when a handler
/// calls Sweep, so nothing times out while no requests arrive. A ride leaves the open states
/// through a Step endpoint or a passenger cancel, and the driver is put back on the line with
/// Requeue.
/// </summary>
public static class Taxi
{
    private static readonly TimeSpan OfferTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SearchTimeout = TimeSpan.FromSeconds(1800);
    /// <summary>A driver whose heartbeats stop for this long is taken off the line.</summary>
    private static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(60);
    private static readonly string[] Open =
        [TaxiOrderState.Searching, TaxiOrderState.Offered, TaxiOrderState.Accepted, TaxiOrderState.Arriving, TaxiOrderState.Waiting, TaxiOrderState.InProgress];
    private static readonly string[] Riding = [TaxiOrderState.Accepted, TaxiOrderState.Arriving, TaxiOrderState.Waiting, TaxiOrderState.InProgress];

    private sealed class Queue
    {
        public Guid Id { get; } = Guid.NewGuid();
        public List<TaxiDirectionDto> Directions { get; } =
            [new(Guid.NewGuid(), "По городу"), new(Guid.NewGuid(), "Аэропорт Манас"), new(Guid.NewGuid(), "Чолпон-Ата")];
        /// <summary>Drivers on the line, first in line first.</summary>
        public List<Entry> Line { get; } = [];
        public long Sequence { get; set; }
        public long Tickets { get; set; }
    }

    private sealed class Entry
    {
        public Guid Id { get; } = Guid.NewGuid();
        public required Guid UserId { get; init; }
        public required long Ticket { get; init; }
        public DateTimeOffset JoinedAt { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset LastBeat { get; set; } = DateTimeOffset.UtcNow;
    }

    private sealed class Driver
    {
        public required TaxiDriverApplicationDto Application { get; init; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
    }

    private sealed record Offer(Guid Id, Guid DriverUserId, DateTimeOffset OfferedAt, DateTimeOffset ExpiresAt);

    private sealed class Order
    {
        public required Guid Id { get; init; }
        public required Guid PassengerId { get; init; }
        public required CreateTaxiOrderRequest Request { get; init; }
        public string State { get; set; } = TaxiOrderState.Searching;
        public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? AcceptedAt, ArrivingAt, ArrivedAt, StartedAt, ClosedAt;
        public Offer? Offer { get; set; }
        /// <summary>Drivers who declined or let the offer expire; it is not offered to them again.</summary>
        public HashSet<Guid> Passed { get; } = [];
        public Guid? DriverUserId { get; set; }
        public Guid? ConversationId { get; set; }
        public int? Rating { get; set; }
        public bool IsOpen => Open.Contains(State);
    }

    public static void MapTaxi(this WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        var push = app.Services.GetRequiredService<Push>();
        var queue = new Queue();
        var drivers = new Dictionary<Guid, Driver>();
        var orders = new List<Order>();
        var api = app.MapGroup("/taxi/v1").RequireUser(agreementGate: false);

        TaxiQueueMemberDto Member(Entry e) => new(e.Id, drivers[e.UserId].Application.Id, store.Users[e.UserId].Name, e.Ticket,
            queue.Line.IndexOf(e) + 1, orders.Any(o => o.Offer?.DriverUserId == e.UserId) ? "Offered" : "InLine", e.JoinedAt, true);

        TaxiQueueBoardDto Board(Guid me) => new(queue.Id, "bishkek", "Бишкек", queue.Sequence, queue.Line.Select(Member).ToList(),
            queue.Line.Find(e => e.UserId == me) is { } mine ? Member(mine) : null, false);

        // To the back of the line; a driver already on it keeps the time of its last heartbeat.
        void Requeue(Guid userId)
        {
            var old = queue.Line.Find(e => e.UserId == userId);
            queue.Line.RemoveAll(e => e.UserId == userId);
            queue.Line.Add(new Entry { UserId = userId, Ticket = ++queue.Tickets, LastBeat = old?.LastBeat ?? DateTimeOffset.UtcNow });
            queue.Sequence++;
        }

        // Lazy clock: every request first expires offers, searches and silent drivers, then offers
        // each waiting order, oldest first, to the first free driver on the line. Call under the lock.
        void Sweep()
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var order in orders.Where(o => o.State is TaxiOrderState.Searching or TaxiOrderState.Offered))
            {
                if (order.Offer is { } offer && offer.ExpiresAt <= now) Pass(order, offer.DriverUserId);
                if (now - order.CreatedAt >= SearchTimeout) Close(order, TaxiOrderState.NoDriver);
            }
            if (queue.Line.RemoveAll(e => now - e.LastBeat > HeartbeatTimeout) > 0) queue.Sequence++;
            foreach (var order in orders.Where(o => o.State is TaxiOrderState.Searching or TaxiOrderState.Offered).OrderBy(o => o.CreatedAt))
            {
                if (order.Offer is { } offer && queue.Line.Exists(e => e.UserId == offer.DriverUserId)) continue;
                order.Offer = null;
                order.State = TaxiOrderState.Searching;
                var free = queue.Line.Find(e => !order.Passed.Contains(e.UserId) && !orders.Any(o => o.Offer?.DriverUserId == e.UserId));
                if (free is null) continue;
                order.Offer = new Offer(Guid.NewGuid(), free.UserId, now, now + OfferTimeout);
                order.State = TaxiOrderState.Offered;
                queue.Sequence++;
            }
        }

        void Pass(Order order, Guid driverUserId)
        {
            order.Passed.Add(driverUserId);
            order.Offer = null;
            order.State = TaxiOrderState.Searching;
            if (queue.Line.Exists(e => e.UserId == driverUserId)) Requeue(driverUserId);
        }

        void Close(Order order, string state)
        {
            order.State = state;
            order.ClosedAt = DateTimeOffset.UtcNow;
            order.Offer = null;
        }

        TaxiOrderDto PassengerView(Order o)
        {
            var r = o.Request;
            TaxiOrderDriverDto? driver = null;
            Driver? d = null;
            if (o.DriverUserId is { } id)
            {
                d = drivers[id];
                var a = d.Application;
                driver = new TaxiOrderDriverDto(a.Id, id, store.Users[id].Name, store.Users[id].Phone,
                    $"{a.VehicleMake} {a.VehicleModel}, {a.VehicleColor}", a.VehiclePlate);
            }
            var waiting = orders.Where(x => x.State == TaxiOrderState.Searching).OrderBy(x => x.CreatedAt).ToList();
            int? place = waiting.Contains(o) ? waiting.IndexOf(o) + 1 : null;
            return new TaxiOrderDto(o.Id, queue.Id, o.State, r.PickupAddress, r.DestinationAddress, r.Comment, driver, o.CreatedAt,
                o.AcceptedAt, o.ArrivingAt, o.ArrivedAt, o.StartedAt, o.ClosedAt, o.Rating, r.PickupLatitude, r.PickupLongitude,
                d?.Latitude, d?.Longitude, r.DestinationLatitude, r.DestinationLongitude, place, place is null ? null : waiting.Count);
        }

        TaxiDriverOrderDto DriverView(Order o)
        {
            var r = o.Request;
            var passenger = store.Users[o.PassengerId];
            return new TaxiDriverOrderDto(o.Id, o.State, r.PickupAddress, r.DestinationAddress ?? "", r.Comment ?? "", passenger.Name,
                passenger.Phone, o.AcceptedAt, o.ArrivingAt, o.ArrivedAt, o.StartedAt, o.ClosedAt, r.PickupLatitude, r.PickupLongitude,
                r.DestinationLatitude, r.DestinationLongitude, o.PassengerId);
        }

        TaxiOfferDto? OfferOf(Guid me) => orders.Find(o => o.Offer?.DriverUserId == me) is { Offer: { } f } o
            ? new TaxiOfferDto(f.Id, o.Id, o.Request.PickupAddress, o.Request.DestinationAddress ?? "", o.Request.Comment ?? "",
                f.OfferedAt, f.ExpiresAt, o.Request.PickupLatitude, o.Request.PickupLongitude,
                o.Request.DestinationLatitude, o.Request.DestinationLongitude)
            : null;

        Order? RideOf(Guid me) => orders.Find(o => o.DriverUserId == me && Riding.Contains(o.State));

        // --- queues and drivers ---

        api.MapGet("/queues", () => new[]
        {
            new TaxiCityDto(queue.Id, "bishkek", "Бишкек", 42.8746, 74.5698, 25000, "bishkek", "Бишкек"),
        });

        api.MapGet("/queues/{id:guid}/directions", (Guid id) => id == queue.Id ? Results.Ok(queue.Directions) : Results.NotFound());

        api.MapGet("/driver/access", (HttpContext context) =>
        {
            lock (store.Gate)
                return drivers.TryGetValue(context.UserId(), out var d)
                    ? new TaxiDriverAccessDto(true, d.Application.Status, [new(queue.Id, "Бишкек", "Бишкек")], d.Application)
                    : new TaxiDriverAccessDto(false, "None", []);
        });

        // There is no operator portal here: an application is approved as it arrives.
        api.MapPost("/driver/application", (CreateTaxiDriverApplicationRequest request, HttpContext context) =>
        {
            var me = context.UserId();
            lock (store.Gate)
            {
                if (request.QueueId != queue.Id) return Results.NotFound();
                if (drivers.TryGetValue(me, out var known)) return Results.Ok(known.Application);
                var user = store.Users[me];
                var now = DateTimeOffset.UtcNow;
                var application = new TaxiDriverApplicationDto(Guid.NewGuid(), me, user.Name, user.Phone, queue.Id, "Бишкек", "Бишкек",
                    request.DriverLicenseNumber, request.VehicleMake, request.VehicleModel, request.VehicleColor, request.VehiclePlate,
                    "Approved", now, now, "");
                drivers[me] = new Driver { Application = application };
                return Results.Ok(application);
            }
        });

        api.MapGet("/queues/{id:guid}", (Guid id, HttpContext context) =>
        {
            lock (store.Gate)
            {
                Sweep();
                return id == queue.Id ? Results.Ok(Board(context.UserId())) : Results.NotFound();
            }
        });

        api.MapGet("/queues/{id:guid}/shift", (Guid id, HttpContext context) =>
        {
            var me = context.UserId();
            lock (store.Gate)
            {
                if (id != queue.Id) return Results.NotFound();
                if (!drivers.ContainsKey(me)) return Results.StatusCode(StatusCodes.Status403Forbidden);
                Sweep();
                return Results.Ok(new TaxiDriverShiftDto(Board(me), OfferOf(me), RideOf(me) is { } ride ? DriverView(ride) : null));
            }
        });

        api.MapPost("/queues/{id:guid}/entries", (Guid id, HttpContext context) =>
        {
            var me = context.UserId();
            lock (store.Gate)
            {
                if (id != queue.Id) return Results.NotFound();
                if (!drivers.ContainsKey(me)) return Results.StatusCode(StatusCodes.Status403Forbidden);
                if (RideOf(me) is not null) return Results.Conflict();
                if (!queue.Line.Exists(e => e.UserId == me)) Requeue(me);
                Sweep();
                return Results.Ok(Board(me));
            }
        });

        api.MapDelete("/queues/{id:guid}/entries/me", (Guid id, HttpContext context) =>
        {
            var me = context.UserId();
            lock (store.Gate)
            {
                if (id != queue.Id) return Results.NotFound();
                if (queue.Line.RemoveAll(e => e.UserId == me) > 0) queue.Sequence++;
                Sweep();
                return Results.NoContent();
            }
        });

        // Always 2xx, also for a driver no longer on the line: the client then reads the board and
        // sees that it was dropped.
        api.MapPost("/queues/{id:guid}/heartbeat", (Guid id, TaxiHeartbeatRequest request, HttpContext context) =>
        {
            var me = context.UserId();
            lock (store.Gate)
            {
                if (queue.Line.Find(e => e.UserId == me) is { } entry) entry.LastBeat = DateTimeOffset.UtcNow;
                if (drivers.TryGetValue(me, out var d) && request.Latitude is not null)
                    (d.Latitude, d.Longitude) = (request.Latitude, request.Longitude);
            }
            return Results.NoContent();
        });

        // --- passenger ---

        api.MapPost("/orders", (CreateTaxiOrderRequest request, HttpContext context) =>
        {
            var me = context.UserId();
            lock (store.Gate)
            {
                Sweep();
                if (request.RequestId is { } key && orders.Find(o => o.PassengerId == me && o.Request.RequestId == key) is { } same)
                    return Results.Ok(PassengerView(same));
                if (request.QueueId != queue.Id) return Results.NotFound();
                if (string.IsNullOrWhiteSpace(request.PickupAddress)) return Results.BadRequest();
                if (orders.Exists(o => o.PassengerId == me && o.IsOpen)) return Results.Conflict();
                var order = new Order { Id = Guid.NewGuid(), PassengerId = me, Request = request };
                orders.Add(order);
                Sweep();
                return Results.Ok(PassengerView(order));
            }
        });

        api.MapGet("/orders/{id:guid}", (Guid id, HttpContext context) =>
        {
            lock (store.Gate)
            {
                Sweep();
                if (orders.Find(o => o.Id == id) is not { } order) return Results.NotFound();
                return order.PassengerId == context.UserId() ? Results.Ok(PassengerView(order)) : Results.StatusCode(StatusCodes.Status403Forbidden);
            }
        });

        api.MapGet("/me/order", (HttpContext context) =>
        {
            var me = context.UserId();
            lock (store.Gate)
            {
                Sweep();
                return orders.Find(o => o.PassengerId == me && o.IsOpen) is { } order ? Results.Ok(PassengerView(order)) : Results.NoContent();
            }
        });

        // The reason, sent or not, is not kept: nothing reads it back.
        api.MapPost("/orders/{id:guid}/cancel", (Guid id, HttpContext context) =>
        {
            lock (store.Gate)
            {
                if (orders.Find(o => o.Id == id) is not { } order) return Results.NotFound();
                if (order.PassengerId != context.UserId()) return Results.StatusCode(StatusCodes.Status403Forbidden);
                if (!order.IsOpen || order.State == TaxiOrderState.InProgress) return Results.Conflict();
                if (order.DriverUserId is { } driver) Requeue(driver);
                Close(order, TaxiOrderState.CancelledByPassenger);
                Sweep();
                return Results.Ok(PassengerView(order));
            }
        });

        api.MapPost("/orders/{id:guid}/rating", (Guid id, RateTaxiOrderRequest request, HttpContext context) =>
        {
            lock (store.Gate)
            {
                if (orders.Find(o => o.Id == id) is not { } order) return Results.NotFound();
                if (order.PassengerId != context.UserId()) return Results.StatusCode(StatusCodes.Status403Forbidden);
                if (request.Score is < 1 or > 5) return Results.BadRequest();
                if (order.State != TaxiOrderState.Completed) return Results.Conflict();
                order.Rating = request.Score;
                return Results.NoContent();
            }
        });

        // --- driver ---

        api.MapGet("/me/offer", (HttpContext context) =>
        {
            lock (store.Gate)
            {
                Sweep();
                return OfferOf(context.UserId()) is { } offer ? Results.Ok(offer) : Results.NoContent();
            }
        });

        // Accepting takes the driver off the line and opens the ride chat of the two.
        api.MapPost("/offers/{offerId:guid}/accept", async (Guid offerId, HttpContext context) =>
        {
            var me = context.UserId();
            var outbox = new Outbox();
            TaxiDriverOrderDto accepted;
            lock (store.Gate)
            {
                Sweep();
                if (orders.Find(o => o.Offer?.Id == offerId) is not { } order) return Results.NotFound();
                if (order.Offer!.DriverUserId != me) return Results.StatusCode(StatusCodes.Status403Forbidden);
                order.Offer = null;
                order.State = TaxiOrderState.Accepted;
                order.AcceptedAt = DateTimeOffset.UtcNow;
                order.DriverUserId = me;
                queue.Line.RemoveAll(e => e.UserId == me);
                queue.Sequence++;
                var chat = new Conversation { Id = Guid.NewGuid(), Type = "Taxi", Title = "Чат поездки", TakesMessages = () => order.IsOpen };
                chat.Members.Add(new Member { UserId = order.PassengerId, Role = "member" });
                chat.Members.Add(new Member { UserId = me, Role = "member" });
                store.Conversations[chat.Id] = chat;
                store.Touch(chat);
                store.Changed(chat, outbox);
                order.ConversationId = chat.Id;
                accepted = DriverView(order);
            }
            await push.Send(outbox);
            return Results.Ok(accepted);
        });

        api.MapPost("/offers/{offerId:guid}/decline", (Guid offerId, HttpContext context) =>
        {
            var me = context.UserId();
            lock (store.Gate)
            {
                Sweep();
                if (orders.Find(o => o.Offer?.Id == offerId) is not { } order) return Results.NotFound();
                if (order.Offer!.DriverUserId != me) return Results.StatusCode(StatusCodes.Status403Forbidden);
                Pass(order, me);
                Sweep();
                return Results.Ok(Board(me));
            }
        });

        // A milestone moves the ride on from the states listed; complete and driver-cancel put
        // the driver back on the line. The fare sent with complete is not kept: nothing reads it back.
        void Step(string action, string[] from, string to, Action<Order> stamp) =>
            api.MapPost($"/orders/{{id:guid}}/{action}", (Guid id, HttpContext context) =>
            {
                var me = context.UserId();
                lock (store.Gate)
                {
                    if (orders.Find(o => o.Id == id) is not { } order) return Results.NotFound();
                    if (order.DriverUserId != me) return Results.StatusCode(StatusCodes.Status403Forbidden);
                    if (!from.Contains(order.State)) return Results.Conflict();
                    order.State = to;
                    stamp(order);
                    if (!order.IsOpen)
                    {
                        order.ClosedAt = DateTimeOffset.UtcNow;
                        Requeue(me);
                        Sweep();
                    }
                    return Results.Ok(DriverView(order));
                }
            });
        Step("arriving", [TaxiOrderState.Accepted], TaxiOrderState.Arriving, o => o.ArrivingAt = DateTimeOffset.UtcNow);
        Step("arrived", [TaxiOrderState.Accepted, TaxiOrderState.Arriving], TaxiOrderState.Waiting, o => o.ArrivedAt = DateTimeOffset.UtcNow);
        Step("start", [TaxiOrderState.Waiting], TaxiOrderState.InProgress, o => o.StartedAt = DateTimeOffset.UtcNow);
        Step("complete", [TaxiOrderState.InProgress], TaxiOrderState.Completed, _ => { });
        Step("driver-cancel", [TaxiOrderState.Accepted, TaxiOrderState.Arriving, TaxiOrderState.Waiting], TaxiOrderState.CancelledByDriver, _ => { });

        // --- the ride chat ---

        api.MapGet("/orders/{id:guid}/chat", (Guid id, HttpContext context) =>
        {
            var me = context.UserId();
            lock (store.Gate)
            {
                if (orders.Find(o => o.Id == id) is not { } order || order.ConversationId is not { } conversationId) return Results.NotFound();
                if (me != order.PassengerId && me != order.DriverUserId) return Results.StatusCode(StatusCodes.Status403Forbidden);
                var other = me == order.PassengerId ? order.DriverUserId!.Value : order.PassengerId;
                return Results.Ok(new TaxiChatSessionDto(order.Id, conversationId, order.IsOpen, store.Users[other].Name));
            }
        });
    }
}
