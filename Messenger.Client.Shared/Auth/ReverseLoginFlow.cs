/*
 * Drives one reverse-login attempt from the client: it checks whether the channel is enabled,
 * posts a start request, publishes the deep link and key, then polls a status endpoint until a
 * code is sent, the attempt is rejected or it expires. StartAsync must run before
 * PollUntilSettledAsync, which only loops while Phase is Waiting. All state lives in the public
 * properties, and each change raises Changed so a page can re-render. A generation counter,
 * captured before every await and rechecked after it, lets Reset or a new StartAsync quietly
 * orphan any request still in flight.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Messenger.Client.Core;
using Messenger.Contracts;

namespace Messenger.Client.Shared.Auth;

/// <summary>
/// The whole client side of a reverse-login channel: start it, tell the visitor where to send the
/// key, and wait for the code to arrive. Both channels drive this one machine.
/// No silent retry: the visitor re-runs `start` deliberately.
/// </summary>
public sealed class ReverseLoginFlow
{
    /// <summary>
    /// Sleep between status requests; the expiry check runs after each sleep, so an attempt can
    /// outlive ExpiresAt by up to two seconds.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly HttpClient _http;
    private readonly IAuthEndpointProvider _endpoints;
    private readonly TimeProvider _timeProvider;
    private readonly ReverseLoginChannel _channel;

    // Bumped by Reset() and by StartAsync. A late response from an abandoned attempt
    // must never write into the one the user is looking at now.
    private int _generation;

    public ReverseLoginChannel Channel => _channel;

    public ReverseLoginFlow(
        HttpClient http,
        IAuthEndpointProvider endpoints,
        TimeProvider timeProvider,
        ReverseLoginChannel channel) =>
        (_http, _endpoints, _timeProvider, _channel) = (http, endpoints, timeProvider, channel);

    /// <summary>
    /// Starts false and stays false until CheckAvailabilityAsync runs.
    /// </summary>
    public bool Available { get; private set; }

    public ReverseLoginPhase Phase { get; private set; }

    /// <summary>
    /// True during Starting as well, so a page can show its waiting state before the start response
    /// arrives.
    /// </summary>
    public bool Waiting => Phase is ReverseLoginPhase.Starting or ReverseLoginPhase.Waiting;

    public string? DeepLink { get; private set; }

    public string? Key { get; private set; }

    public string? MaskedPhone { get; private set; }

    public string? Error { get; private set; }

    public DateTimeOffset? ExpiresAt { get; private set; }

    public string? AttemptId { get; private set; }

    public string? Token { get; private set; }

    /// <summary>
    /// Raised synchronously on every state change, including ignored-looking ones like a repeated
    /// availability check.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Whether this channel is switched on. False both when the channel is off AND when the check
    /// could not be made: the visitor cannot tell those apart, and either way the honest answer is
    /// "not available", not a broken page.
    /// </summary>
    public async Task<bool> CheckAvailabilityAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Uses a fixed /auth prefix rather than the endpoint provider's BasePath used by start
            // and status.
            ReverseLoginConfigResponse? config = await _http.GetFromJsonAsync<ReverseLoginConfigResponse>(
                $"/auth/{_channel.Slug}/config",
                cancellationToken);
            // A null body or a missing or false Enabled all read as unavailable.
            Available = config?.Enabled == true;
        }
        catch (Exception exception) when (IsTransportFailure(exception))
        {
            Available = false;
        }

        Notify();
        return Available;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Claims a new generation before the first await, so responses from any earlier attempt
        // are dropped by the checks below and in Settle.
        int generation = ++_generation;
        Phase = ReverseLoginPhase.Starting;
        Error = null;
        MaskedPhone = null;
        DeepLink = null;
        Key = null;
        AttemptId = null;
        Token = null;
        Notify();

        try
        {
            using HttpResponseMessage response = await _http.PostAsync(
                $"{_endpoints.BasePath}/{_channel.Slug}/start",
                content: null,
                cancellationToken);

            // Another StartAsync or Reset ran while the request was in flight; this response
            // belongs to nobody now.
            if (generation != _generation)
                return;

            if (!response.IsSuccessStatusCode)
            {
                Fail(generation, _channel.Unavailable);
                return;
            }

            // A malformed body throws JsonException, which IsTransportFailure catches and turns
            // into the connection error below.
            ReverseLoginStartResponse? started = await response.Content.ReadFromJsonAsync<ReverseLoginStartResponse>(cancellationToken);

            if (generation != _generation)
                return;

            if (started is null)
            {
                Fail(generation, _channel.Unavailable);
                return;
            }

            DeepLink = started.DeepLink;
            Key = started.Key;
            ExpiresAt = started.ExpiresAt;
            AttemptId = started.AttemptId;
            Token = started.Token;
            // Only here does Phase become Waiting, which is what lets PollUntilSettledAsync loop.
            Phase = ReverseLoginPhase.Waiting;
            Notify();
        }
        catch (Exception exception) when (IsTransportFailure(exception))
        {
            // Also reached when the request times out or is cancelled, since TaskCanceledException
            // counts as a transport failure.
            Fail(generation, "Нет связи с сервером. Проверьте подключение и попробуйте снова.");
        }
    }

    public async Task PollUntilSettledAsync(CancellationToken cancellationToken = default)
    {
        // Bound to the attempt current at call time; a later StartAsync or Reset ends this loop at
        // its next check.
        int generation = _generation;

        while (Phase == ReverseLoginPhase.Waiting && generation == _generation)
        {
            try
            {
                await Task.Delay(PollInterval, _timeProvider, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancelling the token stops polling but leaves Phase at Waiting, so the attempt
                // is not marked failed.
                break;
            }

            if (generation != _generation || Phase != ReverseLoginPhase.Waiting)
                return;

            // Checked locally before each request: with ExpiresAt at 12:00:00, a wake at 12:00:01
            // settles Expired without contacting the server.
            if (ExpiresAt is { } expiresAt && _timeProvider.GetUtcNow() >= expiresAt)
            {
                Settle(generation, ReverseLoginPhase.Expired, "Время ожидания истекло. Начните вход заново.");
                return;
            }

            await PollOnceAsync(generation, cancellationToken);
        }
    }

    public async Task PollOnceAsync(CancellationToken cancellationToken = default)
    {
        // Polls on behalf of whatever attempt is current right now, without waiting or checking
        // the deadline.
        await PollOnceAsync(_generation, cancellationToken);
    }

    private async Task PollOnceAsync(int generation, CancellationToken cancellationToken)
    {
        try
        {
            using HttpResponseMessage response = await StatusAsync(cancellationToken);

            if (generation != _generation)
                return;

            // The server no longer knows the attempt, which is treated as expiry rather than
            // failure.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                Settle(generation, ReverseLoginPhase.Expired, "Время ожидания истекло. Начните вход заново.");
                return;
            }

            // Other error statuses are ignored; the loop retries on the next tick.
            if (!response.IsSuccessStatusCode)
                return;

            ReverseLoginStatusResponse? status = await response.Content.ReadFromJsonAsync<ReverseLoginStatusResponse>(cancellationToken);

            if (generation != _generation || status is null)
                return;

            switch (status.State)
            {
                case "code_sent":
                    // Phone comes from the server already in whatever form it sends; it is stored
                    // as is for display.
                    MaskedPhone = status.Phone;
                    Settle(generation, ReverseLoginPhase.CodeSent);
                    return;
                case "rejected":
                    Settle(generation, ReverseLoginPhase.Rejected, Explain(status.Error));
                    return;
            }

            // "pending", and anything newer than this build: keep waiting — the deadline still ends it.
        }
        catch (Exception exception) when (IsTransportFailure(exception))
        {
            // One lost poll is not the end of the attempt; the next one has a chance.
        }
    }

    private Task<HttpResponseMessage> StatusAsync(CancellationToken cancellationToken)
    {
        // Sends the attempt id and token in a POST body when StartAsync provided them; otherwise
        // falls back to a bare GET.
        string path = $"{_endpoints.BasePath}/{_channel.Slug}/status";

        if (AttemptId is not null)
        {
            return _http.PostAsJsonAsync(
                path,
                new ReverseLoginStatusRequest(AttemptId, Token),
                cancellationToken);
        }

        return _http.GetAsync(path, cancellationToken);
    }

    public void Reset()
    {
        // Incrementing here invalidates every in-flight start and poll, so none can overwrite the
        // Idle state.
        _generation++;
        Phase = ReverseLoginPhase.Idle;
        DeepLink = null;
        Key = null;
        MaskedPhone = null;
        Error = null;
        ExpiresAt = null;
        AttemptId = null;
        Token = null;
        Notify();
    }

    /// <summary>
    /// Unknown or missing error codes fall through to a generic retry message.
    /// </summary>
    private string Explain(string? error) => error switch
    {
        "registration_not_allowed" => "Этот номер не допущен к регистрации. Обратитесь к администратору.",
        "undeliverable" => _channel.Undeliverable,
        _ => "Не удалось отправить код. Попробуйте начать заново.",
    };

    private static bool IsTransportFailure(Exception exception) =>
        exception is HttpRequestException
            or JsonException
            or NotSupportedException
            or TaskCanceledException;

    private void Fail(int generation, string error) => Settle(generation, ReverseLoginPhase.Failed, error);

    /// <summary>
    /// The single place Phase leaves Waiting for a terminal state; the generation check makes stale
    /// callers a no-op.
    /// </summary>
    private void Settle(int generation, ReverseLoginPhase phase, string? error = null)
    {
        if (generation != _generation)
            return;

        Phase = phase;
        Error = error;
        Notify();
    }

    private void Notify() => Changed?.Invoke();
}
