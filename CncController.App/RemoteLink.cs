using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Channels;
using System.Threading.Tasks;
using CncController.Remote;
using GrblCore;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;

namespace CncController.App;

/// <summary>
/// The program's call on the website: a SignalR connection held with the key,
/// on which the commands come in and the machine's state is sent. Every
/// request goes to the session through <see cref="PageApi"/>, which the
/// desktop window uses as well. Losing the connection does not stop the
/// machine: the link keeps trying to connect again.
/// </summary>
public sealed class RemoteLink : IDisposable
{
    /// <summary>The origin of the commands that come in over the remote access.</summary>
    public const string Origin = "web";
    /// <summary>
    /// The flush period: changes within 200 ms are coalesced into one send.
    /// </summary>
    private static readonly TimeSpan SendInterval = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);

    // A notification this old is not sent: by then it is likely stale.
    private static readonly TimeSpan NotificationMaxAge = TimeSpan.FromHours(2);
    /// <summary>
    /// Only the newest 20 are kept while disconnected; older ones are dropped as new ones arrive.
    /// </summary>
    private const int MaxPendingNotifications = 20;

    private readonly MachineSession _session;
    private readonly PageApi _api;
    private readonly PagePublisher _publisher;
    private readonly System.Action<System.Action> _post;
    private readonly System.Func<HttpMessageHandler> _handlerFactory;
    private readonly System.Threading.Timer _timer;
    private readonly Queue<MachineNotification> _notifications = new();
    private HubConnection _connection;
    private System.Threading.CancellationTokenSource _stop;
    private System.Threading.Channels.Channel<(string Method, object[] Args)> _outbox;

    // Set on connecting, so the next flush sends the whole picture.
    private bool _sendAll;

    /// <summary>
    /// Binds the machine to the website: commands in, its state out. Nothing
    /// is sent out until the link connects. <paramref name="post"/> moves a
    /// routine to the thread the session lives on. When
    /// <paramref name="handlerFactory"/> is given, the connection goes through
    /// its handler, by long polling.
    /// </summary>
    public RemoteLink(PageApi api, System.Action<System.Action> post,
        System.Func<HttpMessageHandler>? handlerFactory = null)
    {
        _api = api;
        _session = api.Session;
        _publisher = new PagePublisher(api);
        _post = post;
        _handlerFactory = handlerFactory;
        _session.Notified += OnNotified;
        // Ticks on a pool thread; posting keeps Flush, the publisher and the notification queue on
        // the session's thread.
        _timer = new System.Threading.Timer(_ => _post(Flush), null, SendInterval, SendInterval);
    }

    /// <summary>Raised when <see cref="State"/> or <see cref="Error"/> changes.</summary>
    public event Action? StateChanged;

    /// <summary>Where the call to the website stands.</summary>
    public RemoteState State { get; private set; }

    /// <summary>What the connection failed with, when State is Failed.</summary>
    public string? Error { get; private set; }

    /// <summary>
    /// A sentence about the remote access for the window and the log, read on
    /// the session's thread.
    /// </summary>
    public string StateText => Texts.T(_session.Language, "Daljinski pristup: ", "Remote access: ") + State switch
    {
        RemoteState.Connecting => Texts.T(_session.Language, "spajam se...", "connecting..."),
        RemoteState.Connected => Texts.T(_session.Language, "spojen", "connected"),
        RemoteState.Failed => Texts.T(_session.Language, "nije spojen (" + Error + "), pokušavam ponovo...",
                                  "not connected (" + Error + "), trying again..."),
        _ => Texts.T(_session.Language, "isključen", "off"),
    };

    /// <summary>
    /// Connects to the site with the key, sends it the machine's picture and
    /// executes its commands. Giving up is only done by <see cref="Stop"/>:
    /// nothing the site says earns it.
    /// </summary>
    public void Start(string url, string key)
    {
        // Tears down any previous connection first, so only one connection, token and outbox are
        // ever live.
        Stop();
        // Locals captured by the handlers below, so a handler of an old connection keeps its own
        // token and outbox after a restart.
        System.Threading.CancellationTokenSource stop = _stop = new System.Threading.CancellationTokenSource();
        Channel<(string Method, object[] Args)> outbox = _outbox = Channel.CreateUnbounded<(string, object[])>(
            new UnboundedChannelOptions { SingleReader = true });

        HubConnection connection = _connection = new HubConnectionBuilder()
            .WithUrl(new Uri(new Uri(url), "/hubs/desktop"), options =>
            {
                options.Headers["X-Desktop-Key"] = key;
                // A connection through a given handler uses long polling only.
                if (_handlerFactory is { } factory)
                {
                    options.HttpMessageHandlerFactory = _ => factory();
                    options.Transports = HttpTransportType.LongPolling;
                }
            })
            .WithAutomaticReconnect(new ForeverRetry())
            .Build();

        // Replies are produced on the session's thread; the two Grbl settings handlers below are
        // not moved there.
        connection.On<RemoteCommand, CommandReply>("Command",
            command => _api.OnSessionThread(() => _api.Execute(command, Origin)));
        connection.On<int?, ResumePreview>("PreviewResume",
            line => _api.OnSessionThread(() => _api.PreviewResume(line)));
        connection.On<UploadedFile, UploadReply>("Upload",
            file => _api.OnSessionThread(() => _api.LoadUploaded(file, Origin)));
        // Hardware work, off the session's thread.
        connection.On<GrblSettingsReply>("ReadGrblSettings",
            () => _api.ReadGrblSettings(Origin));
        connection.On<GrblSettingValue[], GrblSettingsReply>("WriteGrblSettings",
            values => _api.WriteGrblSettings(values, Origin));

        connection.Reconnecting += _ =>
        {
            // The check discards events from a connection that Stop or a later Start has already
            // replaced.
            _post(() => { if (_connection == connection) SetState(RemoteState.Connecting, null); });
            return Task.CompletedTask;
        };
        connection.Reconnected += _ =>
        {
            _post(() => { if (_connection == connection) OnConnected(); });
            return Task.CompletedTask;
        };
        // When the connection closes, start again unless stopped.
        connection.Closed += error =>
        {
            // Closed is raised once automatic reconnect gives up or the connection ends; with
            // ForeverRetry that is mostly a stop or a failed start, and this restarts the slow
            // retry loop.
            if (!stop.IsCancellationRequested) _ = ConnectAsync(connection, stop.Token);
            return Task.CompletedTask;
        };
        SetState(RemoteState.Connecting, null);
        _ = ConnectAsync(connection, stop.Token);
        _ = SendLoopAsync(connection, outbox.Reader, stop.Token);
    }

    /// <summary>
    /// Disconnects and stops trying. The machine is connected directly, so
    /// nothing else comes from this.
    /// </summary>
    public void Stop()
    {
        // Cancelling first makes the Closed handler and ConnectAsync see the stop and not start
        // another attempt.
        _stop?.Cancel();
        _stop = null;
        _outbox?.Writer.TryComplete();
        _outbox = null;
        HubConnection connection = _connection;
        if (connection is not null)
        {
            _connection = null;
            // Disposed without awaiting; the empty continuation observes any fault so it does not
            // go unobserved.
            _ = connection.DisposeAsync().AsTask().ContinueWith(_ => { }, TaskScheduler.Default);
        }
        SetState(RemoteState.Off, null);
    }

    private async Task ConnectAsync(HubConnection connection, System.Threading.CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // Passing the token lets Stop abort a start in progress; a cancelled start is then
                // caught by the second catch.
                await connection.StartAsync(stop);
                _post(() => { if (_connection == connection) OnConnected(); });
                return;
            }
            catch (Exception ex) when (!stop.IsCancellationRequested)
            {
                // A 401 means the key was refused and gets a readable sentence; other failures
                // show their own message.
                string message = ex is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized }
                    ? Texts.T(_session.Language, "sajt ne prihvata ključ", "the website doesn't accept the key")
                    : ex.Message;
                // Retries after RetryDelay even on a refused key: only Stop ends the loop.
                _post(() => { if (_connection == connection) SetState(RemoteState.Failed, message); });
            }
            catch (OperationCanceledException) { return; }
            try { await Task.Delay(RetryDelay, stop); }
            catch (OperationCanceledException) { return; }
        }
    }

    // Everything is sent in one order; the actual sending is done one at a
    // time, in it.
    private static async Task SendLoopAsync(HubConnection connection,
        ChannelReader<(string Method, object[] Args)> outbox, System.Threading.CancellationToken stop)
    {
        try
        {
            // The single reader keeps messages in the order Flush wrote them, so a snapshot never
            // overtakes the toolpath it depends on.
            await foreach ((string method, object[] args) in outbox.ReadAllAsync(stop))
            {
                try { await connection.SendCoreAsync(method, args, stop); }
                // A message that did not get there is skipped; the loop goes
                // on with the next one.
                catch (Exception ex) when (ex is not OperationCanceledException) { }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void OnConnected()
    {
        SetState(RemoteState.Connected, null);
        // Set before Flush so this very flush sends the toolpath, recent log and snapshot instead
        // of a diff.
        _sendAll = true; // The site starts empty: send the picture whole.
        Flush();
    }

    private void SetState(RemoteState state, string? error)
    {
        // Raises StateChanged only on a real change, so repeated failures with the same message do
        // not spam the window.
        if (State == state && Error == error) return;
        State = state;
        Error = error;
        StateChanged?.Invoke();
    }

    private void OnNotified(string title, string text)
    {
        _notifications.Enqueue(new MachineNotification(title, text, DateTime.Now));
        while (_notifications.Count > MaxPendingNotifications)
            _notifications.Dequeue();
    }

    private void Flush()
    {
        // While not connected, new log lines are dropped; dirty flags stay set, and the next
        // connect sends everything anyway.
        if (State != RemoteState.Connected || _outbox is not { } outbox)
        {
            // Nothing to send it on: let the snapshot show what changed.
            _publisher.Skip();
            return;
        }
        // The outbox is unbounded, so TryWrite never fails for lack of room; it fails only once
        // Stop has completed the writer.
        void Send(string method, params object[] args) => outbox.Writer.TryWrite((method, args));
        // The queue is drained each flush even when entries are too old to send, so stale ones are
        // discarded rather than kept.
        while (_notifications.TryDequeue(out MachineNotification notification))
        {
            if (DateTime.Now - notification.Time < NotificationMaxAge)
                Send("Notify", notification);
        }
        if (_sendAll)
        {
            _sendAll = false;
            _publisher.SendAll(Send);
        }
        else _publisher.SendChanges(Send);
    }

    public void Dispose()
    {
        // Timer disposed first so no further flush is posted while the link is being torn down.
        _timer.Dispose();
        Stop();
        _session.Notified -= OnNotified;
        _publisher.Dispose();
    }

    // Retries without end: at once, then after 2 s, 5 s and every 10 s.
    private sealed class ForeverRetry : IRetryPolicy
    {
        /// <summary>
        /// PreviousRetryCount 0, 1, 2 give 0 s, 2 s, 5 s; from the fourth attempt on, RetryDelay.
        /// Never returning null means reconnecting never gives up by itself.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext context) => context.PreviousRetryCount switch
        {
            0 => TimeSpan.Zero,
            1 => TimeSpan.FromSeconds(2),
            2 => TimeSpan.FromSeconds(5),
            _ => RetryDelay,
        };
    }
}
