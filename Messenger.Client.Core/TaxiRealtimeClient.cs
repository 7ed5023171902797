using Microsoft.AspNetCore.SignalR.Client;
using Messenger.Taxi.Contracts;

namespace Messenger.Client.Core;

/// <summary>
/// SignalR connection to the taxi service's realtime hub (<see cref="ITaxiRealtimeClient"/>). Its
/// payloads only say what changed; the screens re-read their data through <see cref="TaxiClient"/>.
/// </summary>
public class TaxiRealtimeClient : IAsyncDisposable
{
    // Queried on every (re)connect so the hub always gets a fresh token.
    private readonly IAccessTokenAccessor _tokens;
    private HubConnection? _connection;
    /// <summary>Serializes ConnectAsync and StopAsync so they cannot build or start the connection concurrently.</summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);

    public TaxiRealtimeClient(IAccessTokenAccessor tokens)
    {
        _tokens = tokens;
    }

    /// <summary>A dispatch queue's board changed; Sequence is the board's new sequence.</summary>
    public event Action<TaxiQueueChangedDto>? QueueChanged;

    /// <summary>The user's own offer, order, access or application changed.</summary>
    public event Action<TaxiPersonalChangedDto>? PersonalChanged;

    /// <summary>
    /// The connection is built once with the first hubUrl and reused; repeat calls while it is not
    /// disconnected do nothing.
    /// </summary>
    public async Task ConnectAsync(string hubUrl, CancellationToken ct = default)
    {
        await _connectLock.WaitAsync(ct);
        try
        {
            _connection ??= BuildConnection(hubUrl);
            if (_connection.State == HubConnectionState.Disconnected)
            {
                await _connection.StartAsync(ct);
            }
        }
        finally
        {
            _connectLock.Release();
        }
    }

    /// <summary>Stops the connection but keeps the instance, so a later ConnectAsync restarts it.</summary>
    public async Task StopAsync()
    {
        await _connectLock.WaitAsync();
        try
        {
            if (_connection is not null && _connection.State != HubConnectionState.Disconnected)
            {
                await _connection.StopAsync();
            }
        }
        finally
        {
            _connectLock.Release();
        }
    }

    private HubConnection BuildConnection(string hubUrl)
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                options.AccessTokenProvider = async () => await _tokens.GetAccessTokenAsync();
            })
            .WithAutomaticReconnect()
            .Build();

        // The names are the methods of ITaxiRealtimeClient.
        connection.On<TaxiQueueChangedDto>(nameof(ITaxiRealtimeClient.QueueChanged), change => QueueChanged?.Invoke(change));
        connection.On<TaxiPersonalChangedDto>(nameof(ITaxiRealtimeClient.PersonalChanged), change => PersonalChanged?.Invoke(change));
        return connection;
    }

    public async ValueTask DisposeAsync()
    {
        if (_connection is not null)
        {
            await _connection.DisposeAsync();
        }

        _connectLock.Dispose();
    }
}
