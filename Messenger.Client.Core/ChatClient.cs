using Messenger.Contracts;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;

namespace Messenger.Client.Core;

/// <summary>
/// Single-WebSocket facade around the hub: push events and the message commands.
/// Thread-safe; registered as a singleton. The SignalR client's automatic retry
/// covers short drops; a supervisor restarts the connection once it has closed.
/// </summary>
public class ChatClient : IAsyncDisposable
{
    /// <summary>
    /// Idle poll period of the supervisor, and also the first retry delay after one failed start.
    /// </summary>
    private static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Ceiling for the retry backoff; with a 5 s probe it is reached after the fifth failure (5,
    /// 10, 20, 40, then 60).
    /// </summary>
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(60);

    public event Action<MessageDto>? MessageReceived;
    public event Action<Guid, bool>? PresenceChanged;
    public event Action<Guid, Guid>? UserTyping;
    public event Action<MessageDto>? MessageEdited;
    public event Action<Guid, Guid>? MessageDeleted; // (conversationId, messageId)
    public event Action<ReactionDeltaDto>? ReactionChanged;
    public event Action<ConversationSummaryDto>? ConversationChanged;
    public event Action<ReadReceiptDto>? ReadReceiptChanged;
    public event Action<FullyReadMarkerDto>? FullyReadChanged;

    /// <summary>Fires on (re)connect and disconnect. The UI uses it to show an
    /// offline banner and to re-fetch content missed while disconnected.</summary>
    public event Action<bool>? ConnectionStateChanged;

    private IAccessTokenAccessor tokens;
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    /// <summary>
    /// Conversations to rejoin after a reconnect. Guarded by locking the set itself, since hub
    /// callbacks and callers touch it from different threads.
    /// </summary>
    private readonly HashSet<Guid> _joinedConversations = [];
    private readonly CancellationTokenSource _lifetime = new();
    private HubConnection? _connection;
    private Task? _heartbeatTask;
    private Task? _supervisorTask;
    /// <summary>
    /// Set by StopAsync and cleared by ConnectAsync; the supervisor reads it without the lock, so
    /// it must stay volatile.
    /// </summary>
    private volatile bool _suspended;

    public ChatClient(IAccessTokenAccessor tokens)
    {
        this.tokens = tokens;
    }

    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    /// <summary>Connects and keeps reconnecting; safe to call repeatedly. Throws
    /// only if there is nothing to connect to — the supervisor still keeps trying.</summary>
    public async Task ConnectAsync(string hubUrl, CancellationToken ct = default)
    {
        // Serialises starts with StopAsync and the supervisor, because StartAsync on one
        // connection must not run twice at once.
        await _connectLock.WaitAsync(ct);
        try
        {
            _suspended = false;
            // The connection and both loops are created once and reused. A later call with a
            // different hubUrl keeps the first connection.
            _connection ??= BuildConnection(hubUrl);
            _heartbeatTask ??= RunHeartbeatAsync(_lifetime.Token);
            _supervisorTask ??= RunConnectionSupervisorAsync(_lifetime.Token);
            // Only a fully disconnected connection may be started; Connecting or Reconnecting
            // states are left to finish on their own.
            if (_connection.State == HubConnectionState.Disconnected)
            {
                try
                {
                    await _connection.StartAsync(ct);
                    // Joins recorded while offline (a chat opened by link) are made now, before
                    // reporting connected, as after a reconnect.
                    await RestoreConversationsAsync(_connection);
                    ConnectionStateChanged?.Invoke(true);
                }
                catch
                {
                    // Report offline before rethrowing; the supervisor is already running and will
                    // retry after its probe interval.
                    ConnectionStateChanged?.Invoke(false);
                    throw;
                }
            }
        }
        finally
        {
            _connectLock.Release();
        }
    }

    /// <summary>Stops for good: no supervisor, heartbeat, or joins afterwards. Logout and app exit.</summary>
    public async Task StopAsync()
    {
        await _connectLock.WaitAsync();
        try
        {
            _suspended = true;
            // Clearing here stops a later reconnect from rejoining conversations of the logged-out
            // account.
            lock (_joinedConversations) _joinedConversations.Clear();
            if (_connection is not null && _connection.State != HubConnectionState.Disconnected)
                await _connection.StopAsync();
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
                // Re-read on every handshake so we survive token refreshes.
                options.AccessTokenProvider = async () => await tokens.GetAccessTokenAsync();
            })
            .WithAutomaticReconnect()
            .Build();

        connection.On<MessageDto>("ReceiveMessage", msg => MessageReceived?.Invoke(msg));
        connection.On<Guid, bool>("PresenceChanged", (uid, online) => PresenceChanged?.Invoke(uid, online));
        connection.On<Guid, Guid>("UserTyping", (cid, uid) => UserTyping?.Invoke(cid, uid));
        connection.On<MessageDto>("MessageEdited", m => MessageEdited?.Invoke(m));
        connection.On<Guid, Guid>("MessageDeleted", (cid, mid) => MessageDeleted?.Invoke(cid, mid));
        connection.On<ReactionDeltaDto>("ReactionChanged", delta => ReactionChanged?.Invoke(delta));
        connection.On<ConversationSummaryDto>("ConversationChanged", summary => ConversationChanged?.Invoke(summary));
        connection.On<ReadReceiptDto>("ReadReceiptChanged", receipt => ReadReceiptChanged?.Invoke(receipt));
        connection.On<FullyReadMarkerDto>("FullyReadChanged", marker => FullyReadChanged?.Invoke(marker));

        // Fired when automatic retry begins; Closed follows only if the retry gives up.
        connection.Reconnecting += _ =>
        {
            ConnectionStateChanged?.Invoke(false);
            return Task.CompletedTask;
        };
        // Automatic reconnect creates a server-side connection with no conversation
        // groups, so rejoin before reporting restored — anything earlier makes
        // messaging report success while delivering nothing.
        connection.Reconnected += async _ =>
        {
            await RestoreConversationsAsync(connection);
            ConnectionStateChanged?.Invoke(true);
        };
        // After Closed the connection stays Disconnected, which is the state the supervisor waits
        // for before restarting it.
        connection.Closed += _ =>
        {
            ConnectionStateChanged?.Invoke(false);
            return Task.CompletedTask;
        };

        return connection;
    }

    /// <summary>JoinConversation host method. The group is (re)joined automatically after every reconnect.</summary>
    public async Task JoinConversationAsync(Guid conversationId)
    {
        // Recorded even when offline, so the next successful start or reconnect joins it.
        lock (_joinedConversations) _joinedConversations.Add(conversationId);
        if (_connection?.State != HubConnectionState.Connected) return;
        try
        {
            await _connection.InvokeAsync("JoinConversation", conversationId);
        }
        catch (HubException)
        {
            // The server rejected the join (usually stale): drop it, or every future
            // restore retries it and reports success on messages nobody receives.
            lock (_joinedConversations) _joinedConversations.Remove(conversationId);
            throw;
        }
    }

    /// <summary>LeaveConversation host method.</summary>
    public async Task LeaveConversationAsync(Guid conversationId)
    {
        // Removed first so a restore running concurrently does not rejoin it.
        lock (_joinedConversations) _joinedConversations.Remove(conversationId);
        if (_connection?.State != HubConnectionState.Connected) return;
        try
        {
            await _connection.InvokeAsync("LeaveConversation", conversationId);
        }
        catch
        {
            // Not joined, or mid-disconnect: no subscription is stale enough to matter.
        }
    }

    /// <summary>
    /// Throws if ConnectAsync has never run. clientMessageId is passed through so the server can
    /// match a resend to the same message.
    /// </summary>
    public Task<MessageDto> SendMessageAsync(Guid conversationId, Guid clientMessageId, string content) =>
        _connection!.InvokeAsync<MessageDto>("SendMessage", conversationId, clientMessageId, content);

    /// <summary>Sends a reply, optionally into a thread. <paramref name="replyToId"/>
    /// is the parent and <paramref name="threadRootId"/> the thread it lands in; pass
    /// null/null from the main timeline and only the parent for a thread reply.</summary>
    public Task<MessageDto> SendReplyAsync(Guid conversationId, Guid clientMessageId, string content,
        Guid? replyToId, Guid? threadRootId) =>
        _connection!.InvokeAsync<MessageDto>("SendReply", conversationId, clientMessageId, content,
            replyToId, threadRootId);

    public Task SendTypingAsync(Guid conversationId) =>
        _connection!.InvokeAsync("Typing", conversationId);

    /// <summary>Rejoins the conversation groups a (re)connected connection no longer
    /// has. Drops the ones the server refuses (left or deleted).</summary>
    private async Task RestoreConversationsAsync(HubConnection connection)
    {
        Guid[] conversations;
        // Snapshot under the lock so joins and leaves may change the set while the awaits below
        // run.
        lock (_joinedConversations) conversations = [.. _joinedConversations];
        foreach (var conversationId in conversations)
        {
            try
            {
                // Joins run one after another; a set of N conversations costs N round trips before
                // the connection is reported restored.
                await connection.InvokeAsync("JoinConversation", conversationId);
            }
            catch (HubException)
            {
                // The server refused it: drop it; it returns only when the caller joins again.
                lock (_joinedConversations) _joinedConversations.Remove(conversationId);
            }
            catch
            {
                // A transport failure (the connection dropped again) keeps it for the next restore.
            }
        }
    }

    /// <summary>Reconnects when the connection has closed. Without this a connection
    /// whose automatic retry gave up leaves the client dead until re-login.</summary>
    private async Task RunConnectionSupervisorAsync(CancellationToken ct)
    {
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Waits the plain probe interval while healthy, and the growing backoff after
                // failed starts.
                await Task.Delay(failures == 0 ? ProbeInterval : RetryDelay(failures), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            var connection = _connection;
            if (_suspended || connection is null || connection.State != HubConnectionState.Disconnected)
            {
                // Anything but Disconnected, or a suspended client, is not a failure, so the
                // backoff resets.
                failures = 0;
                continue;
            }

            try
            {
                // False means StopAsync or another start won the race; that is neither success nor
                // failure.
                if (await TryStartAsync(connection, ct))
                {
                    await RestoreConversationsAsync(connection);
                    failures = 0;
                    ConnectionStateChanged?.Invoke(true);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                // Start or restore failed; the next wait doubles, up to MaxRetryDelay.
                failures++;
            }
        }
    }

    /// <summary>Starts under the connect lock, so it can't race a suspend or an
    /// in-flight start (StartAsync is not re-entrant). False when suspended.</summary>
    private async Task<bool> TryStartAsync(HubConnection connection, CancellationToken ct)
    {
        await _connectLock.WaitAsync(ct);
        try
        {
            // Rechecked under the lock because state can change between the supervisor's unlocked
            // check and acquiring the lock.
            if (_suspended || connection.State != HubConnectionState.Disconnected) return false;
            await connection.StartAsync(ct);
            return true;
        }
        finally
        {
            _connectLock.Release();
        }
    }

    /// <summary>Doubles from the probe interval up to the ceiling: a server that is
    /// down for an hour is then probed once a minute, not twelve times.</summary>
    private static TimeSpan RetryDelay(int failures)
    {
        // failures is at least 1 here: 1 gives 5 s, 2 gives 10 s, 4 gives 40 s, and 5 or more hits
        // the 60 s cap.
        var seconds = ProbeInterval.TotalSeconds * Math.Pow(2, failures - 1);
        return seconds >= MaxRetryDelay.TotalSeconds ? MaxRetryDelay : TimeSpan.FromSeconds(seconds);
    }

    /// <summary>Pings the server every minute so connections behind proxies and NAT
    /// stay open and a dead link is noticed.</summary>
    private async Task RunHeartbeatAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
            while (await timer.WaitForNextTickAsync(ct))
            {
                // Skips the ping while reconnecting or closed; the supervisor handles recovery.
                if (_connection?.State != HubConnectionState.Connected) continue;
                try
                {
                    await _connection.InvokeAsync("Heartbeat", ct);
                }
                catch when (!ct.IsCancellationRequested)
                {
                    // Dying connection: try again on the next tick.
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so both loops leave their delays and timers before the connection is
        // disposed.
        await _lifetime.CancelAsync();
        // Wait the loops out so none is still probing once the connection is disposed.
        foreach (var loop in new Task?[] { _heartbeatTask, _supervisorTask })
        {
            if (loop is null) continue;
            try
            {
                // Loop exceptions are swallowed so disposal always reaches the connection and the
                // lock.
                await loop;
            }
            catch
            {
            }
        }
        if (_connection is not null) await _connection.DisposeAsync();
        _lifetime.Dispose();
        _connectLock.Dispose();
    }
}
