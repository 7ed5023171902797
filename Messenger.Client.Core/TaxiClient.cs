/*
 * Wraps an HttpClient with typed calls to the taxi endpoints, which are relative paths under the
 * client's base address. The calls cover three areas: city queues and driver access, passenger
 * orders, and driver dispatch. The class keeps no state of its own beyond the injected client and
 * one shared serializer setting, so calls can run in any order. Any rule about which action may
 * follow which is left to the server, which reports it as an error status. Non-success statuses
 * throw HttpRequestException, except where a method maps a specific status to null.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Messenger.Taxi.Contracts;

namespace Messenger.Client.Core;

public sealed class TaxiClient(HttpClient http)
{
    /// <summary>
    /// Web defaults read and write camelCase property names and match names case-insensitively; one
    /// static instance lets every call reuse the serializer's metadata cache.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// GetFromJsonAsync throws on a non-success status; a body of JSON null becomes an empty list
    /// rather than null.
    /// </summary>
    public async Task<IReadOnlyList<TaxiCityDto>> CitiesAsync(CancellationToken ct = default) =>
        await http.GetFromJsonAsync<IReadOnlyList<TaxiCityDto>>("taxi/v1/queues", Json, ct) ?? [];

    /// <summary>
    /// A null body falls back to a record with no access and empty or null remaining fields.
    /// </summary>
    public async Task<TaxiDriverAccessDto> DriverAccessAsync(CancellationToken ct = default) =>
        await http.GetFromJsonAsync<TaxiDriverAccessDto>("taxi/v1/driver/access", Json, ct)
        ?? new TaxiDriverAccessDto(false, null, [], null);

    public async Task<TaxiDriverApplicationDto?> ApplyDriverAsync(
        CreateTaxiDriverApplicationRequest request,
        CancellationToken ct = default)
    {
        using var response = await http.PostAsJsonAsync("taxi/v1/driver/application", request, Json, ct);
        response.EnsureSuccessStatusCode();
        // Returns null only when the body is the JSON literal null.
        return await response.Content.ReadFromJsonAsync<TaxiDriverApplicationDto>(Json, ct);
    }

    public async Task<IReadOnlyList<TaxiDirectionDto>> DirectionsAsync(Guid queueId,
        CancellationToken ct = default) =>
        await http.GetFromJsonAsync<IReadOnlyList<TaxiDirectionDto>>(
            $"taxi/v1/queues/{queueId}/directions", Json, ct) ?? [];

    public Task<TaxiDriverShiftDto?> ShiftAsync(Guid queueId, CancellationToken ct = default) =>
        http.GetFromJsonAsync<TaxiDriverShiftDto>($"taxi/v1/queues/{queueId}/shift", Json, ct);

    public Task<TaxiQueueBoardDto?> BoardAsync(Guid queueId, CancellationToken ct = default) =>
        http.GetFromJsonAsync<TaxiQueueBoardDto>($"taxi/v1/queues/{queueId}", Json, ct);

    public async Task<TaxiQueueBoardDto?> JoinAsync(Guid queueId, CancellationToken ct = default)
    {
        // A null content argument sends a POST with no body.
        using var response = await http.PostAsync($"taxi/v1/queues/{queueId}/entries", null, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TaxiQueueBoardDto>(Json, ct);
    }

    public async Task LeaveAsync(Guid queueId, CancellationToken ct = default)
    {
        // The "me" segment targets the caller's own queue entry; any response body is ignored.
        using var response = await http.DeleteAsync($"taxi/v1/queues/{queueId}/entries/me", ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Both coordinates are optional, and Web defaults still write null values, so the body carries
    /// explicit nulls when no position is given.
    /// </summary>
    public async Task HeartbeatAsync(Guid queueId, double? latitude = null, double? longitude = null,
        CancellationToken ct = default)
    {
        using var response = await http.PostAsJsonAsync($"taxi/v1/queues/{queueId}/heartbeat",
            new TaxiHeartbeatRequest(latitude, longitude), Json, ct);
        response.EnsureSuccessStatusCode();
    }

    // --- passenger orders ---

    public async Task<TaxiOrderDto?> CreateOrderAsync(CreateTaxiOrderRequest request, CancellationToken ct = default)
    {
        using var response = await http.PostAsJsonAsync("taxi/v1/orders", request, Json, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TaxiOrderDto>(Json, ct);
    }

    public Task<TaxiOrderDto?> OrderAsync(Guid orderId, CancellationToken ct = default) =>
        http.GetFromJsonAsync<TaxiOrderDto>($"taxi/v1/orders/{orderId}", Json, ct);

    public async Task<TaxiOrderDto?> MyOrderAsync(CancellationToken ct = default)
    {
        using var response = await http.GetAsync("taxi/v1/me/order", ct);
        // A 204 status means there is no current order. It must be checked before
        // EnsureSuccessStatusCode, because 204 counts as success and would otherwise lead to
        // reading an empty body.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TaxiOrderDto>(Json, ct);
    }

    /// <summary>The ride chat of an order: its conversation and whether this user may write.</summary>
    public Task<TaxiChatSessionDto?> ChatSessionAsync(Guid orderId, CancellationToken ct = default) =>
        http.GetFromJsonAsync<TaxiChatSessionDto>($"taxi/v1/orders/{orderId}/chat", Json, ct);

    /// <summary>
    /// Page and take go into the query string unvalidated. A null body yields an empty page that
    /// echoes the requested number, so page 3 returns page 3 with no items.
    /// </summary>
    public async Task<TaxiTripHistoryPageDto> PassengerHistoryAsync(
        int page = 1,
        int take = 6,
        CancellationToken ct = default) =>
        await http.GetFromJsonAsync<TaxiTripHistoryPageDto>(
            $"taxi/v1/me/orders?page={page}&take={take}", Json, ct)
        ?? new TaxiTripHistoryPageDto([], page, false);

    public async Task<TaxiTripHistoryItemDto?> PassengerTripAsync(Guid orderId,
        CancellationToken ct = default)
    {
        using var response = await http.GetAsync($"taxi/v1/me/orders/{orderId}", ct);
        // A 404 status becomes null instead of an exception, so an unknown trip can be told apart
        // from other failures, which still throw.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TaxiTripHistoryItemDto>(Json, ct);
    }

    public async Task<TaxiOrderDto?> CancelOrderAsync(Guid orderId, string? reason = null,
        CancellationToken ct = default)
    {
        // A null or whitespace reason sends a bodyless POST; otherwise the reason is trimmed
        // before sending, so "  late " is sent as "late". Both branches are awaited before
        // assignment, and the using declaration disposes whichever response results.
        using var response = string.IsNullOrWhiteSpace(reason)
            ? await http.PostAsync($"taxi/v1/orders/{orderId}/cancel", null, ct)
            : await http.PostAsJsonAsync($"taxi/v1/orders/{orderId}/cancel",
                new CancelTaxiOrderRequest(reason.Trim()), Json, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TaxiOrderDto>(Json, ct);
    }

    // --- driver dispatch ---

    public async Task<TaxiOfferDto?> MyOfferAsync(CancellationToken ct = default)
    {
        // Same 204 handling as MyOrderAsync: no pending offer yields null.
        using var response = await http.GetAsync("taxi/v1/me/offer", ct);
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TaxiOfferDto>(Json, ct);
    }

    public async Task<TaxiDriverOrderDto?> AcceptAsync(Guid offerId, CancellationToken ct = default)
    {
        // Accepting returns the driver's order, whereas declining returns the queue board.
        using var response = await http.PostAsync($"taxi/v1/offers/{offerId}/accept", null, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TaxiDriverOrderDto>(Json, ct);
    }

    public async Task<TaxiDriverOrderDto?> MyDriverOrderAsync(CancellationToken ct = default)
    {
        using var response = await http.GetAsync("taxi/v1/me/driver-order", ct);
        // A 204 status means the driver has no assigned order.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TaxiDriverOrderDto>(Json, ct);
    }

    /// <summary>
    /// Same paging and empty-page fallback as PassengerHistoryAsync, against the driver's own
    /// orders.
    /// </summary>
    public async Task<TaxiTripHistoryPageDto> DriverHistoryAsync(
        int page = 1,
        int take = 6,
        CancellationToken ct = default) =>
        await http.GetFromJsonAsync<TaxiTripHistoryPageDto>(
            $"taxi/v1/me/driver-orders?page={page}&take={take}", Json, ct)
        ?? new TaxiTripHistoryPageDto([], page, false);

    /// <summary>
    /// This method and the three after it differ only in the action segment, for example
    /// orders/{id}/arriving.
    /// </summary>
    public Task<TaxiDriverOrderDto?> MarkArrivingAsync(Guid orderId, CancellationToken ct = default) =>
        PostDriverActionAsync(orderId, "arriving", ct);

    public Task<TaxiDriverOrderDto?> MarkArrivedAsync(Guid orderId, CancellationToken ct = default) =>
        PostDriverActionAsync(orderId, "arrived", ct);

    public Task<TaxiDriverOrderDto?> StartRideAsync(Guid orderId, CancellationToken ct = default) =>
        PostDriverActionAsync(orderId, "start", ct);

    public Task<TaxiDriverOrderDto?> CancelByDriverAsync(Guid orderId, CancellationToken ct = default) =>
        PostDriverActionAsync(orderId, "driver-cancel", ct);

    public async Task<TaxiDriverOrderDto?> CompleteAsync(Guid orderId, decimal fare,
        CancellationToken ct = default)
    {
        // The fare is sent as a decimal in the JSON body, unlike the bodyless driver actions.
        using var response = await http.PostAsJsonAsync($"taxi/v1/orders/{orderId}/complete",
            new CompleteTaxiOrderRequest(fare), Json, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TaxiDriverOrderDto>(Json, ct);
    }

    public async Task RateAsync(Guid orderId, int score, string comment, CancellationToken ct = default)
    {
        // Score and comment are sent as given, without the trimming used for cancel reasons.
        using var response = await http.PostAsJsonAsync($"taxi/v1/orders/{orderId}/rating",
            new RateTaxiOrderRequest(score, comment), Json, ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task<TaxiQueueBoardDto?> DeclineAsync(Guid offerId, CancellationToken ct = default)
    {
        using var response = await http.PostAsync($"taxi/v1/offers/{offerId}/decline", null, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TaxiQueueBoardDto>(Json, ct);
    }

    private async Task<TaxiDriverOrderDto?> PostDriverActionAsync(Guid orderId, string action,
        CancellationToken ct)
    {
        // The action string is inserted unescaped as the last path segment, so callers pass only
        // the fixed values above.
        using var response = await http.PostAsync($"taxi/v1/orders/{orderId}/{action}", null, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TaxiDriverOrderDto>(Json, ct);
    }
}
