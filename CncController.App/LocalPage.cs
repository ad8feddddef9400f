using System.Text.Json;
using CncController.Remote;
namespace CncController.App;

/// <summary>
/// Server side of one local browser page: the same protocol as the remote,
/// over a WebSocket instead of SignalR. Method names and payloads match the remote
/// bridge, so the page's script is the same for both.
/// </summary>
public sealed class LocalPage : IDisposable
{
    static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Status changes are batched and sent at most every 200 ms per page.
    /// </summary>
    static readonly TimeSpan SendInterval = TimeSpan.FromMilliseconds(200);
    readonly PageApi _api;
    readonly string? _origin;
    readonly PagePublisher _publisher;
    readonly System.Action<System.Action> _post;
    readonly System.Action<string> _send;
    readonly Dictionary<string, Func<JsonElement[], object?>> _hostMethods = new();
    readonly Timer _timer;
    object? _host;
    bool _ready;

    // The event that hands the desktop side's host object to the page.
    public const string HostEvent = "Host";

    /// `origin` is passed on to the API with every call, so it knows where a command came from.
    public LocalPage(PageApi api, System.Action<System.Action> post,
        System.Action<string> send, string? origin = null,
        IEnumerable<LogLine>? recentLog = null)
    {
        _api = api;
        _origin = origin;
        _publisher = new PagePublisher(api, recentLog);
        _post = post;
        _send = send;
        // Every page gets its own timer.
        _timer = new Timer(_ => _post(Flush), null, SendInterval, SendInterval);
    }
    /// Adds a method of its own, on top of the view protocol.
    public void AddHostMethod(string name, Func<JsonElement[], object?> method)
        => _hostMethods[name] = method;

    /// Hands the desktop side to the page. Sent now if the page is already open,
    /// and again when it reports that it is ready.
    public void SetHost(object? host)
    {
        _host = host;
        if (_ready) SendEvent(HostEvent, [host]);
    }

    public void Receive(string json)
    {
        JsonDocument document;
        // Malformed input is dropped silently, since no request id can be read from it to answer.
        try { document = JsonDocument.Parse(json); }
        catch (JsonException) { return; }
        // Released once handled; an invoked call reads its arguments before its first await.
        using var parsed = document;
        var message = parsed.RootElement;

        var type = message.TryGetProperty("type", out var t) ? t.GetString() : null;
        // On ready, everything is sent in full first, so later timer flushes only need to carry
        // changes, and the host goes out again in case SetHost came earlier.
        if (type == "ready")
        {
            _ready = true;
            SendEvent("Desktop", [new DesktopStatus(true, null)]);
            _publisher.SendAll(SendEvent);
            if (_host is not null) SendEvent(HostEvent, [_host]);
        }
        else if (type == "invoke" &&
            message.TryGetProperty("id", out var id) &&
            message.TryGetProperty("method", out var method))
        {
            var args = message.TryGetProperty("args", out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().ToArray() : Array.Empty<JsonElement>();
            // The call is not awaited, so a slow settings read does not hold up later messages;
            // its reply is matched to the request by this id.
            _ = Invoke(id.GetInt32(), method.GetString() ?? "", args);
        }
    }
    async Task Invoke(int id, string method, JsonElement[] args)
    {
        object? result;
        try
        {
            // Built-in protocol methods are matched first, so a host method added under one of
            // these names is never reached.
            result = method switch
            {
                "Command" => _api.Execute(Arg<RemoteCommand>(args, 0) ?? new(), _origin),
                "PreviewResume" => _api.PreviewResume(Arg<int?>(args, 0)),
                "ReadGrblSettings" => await _api.ReadGrblSettings(_origin),
                "WriteGrblSettings" => await _api.WriteGrblSettings(
                    Arg<GrblSettingValue[]>(args, 0) ?? [], _origin),
                _ when _hostMethods.TryGetValue(method, out var own) => own(args),
                _ => throw new InvalidOperationException($"Unknown method {method}."),
            };
        }
        catch (Exception e) { Reply(new { type = "reply", id, ok = false, error = e.Message }); return; }
        Reply(new { type = "reply", id, ok = true, result });
    }
    void Reply(object reply)
    {
        // Sent through the post callback.
        var json = JsonSerializer.Serialize(reply, Json);
        // The serialized text is built here, on the calling thread, and only the send goes through
        // the post callback, alongside the timer's flushes.
        _post(() => _send(json));
    }
    /// <summary>
    /// A missing, null or undefined argument gives the type's default, so the calls above fall back
    /// to an empty command or an empty settings list.
    /// </summary>
    static T? Arg<T>(JsonElement[] args, int index) =>
        index < args.Length && args[index].ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? args[index].Deserialize<T>(Json) : default;
    void SendEvent(string name, object?[] args) =>
        _send(JsonSerializer.Serialize(new { type = "event", name, args }, Json));
    /// <summary>
    /// Called on the timer. Sends the publisher's changes once the page has said it is
    /// ready; until then the publisher skips them.
    /// </summary>
    void Flush()
    {
        // Before ready the publisher discards pending changes, because the full state sent on
        // ready already covers them.
        if (_ready) _publisher.SendChanges(SendEvent);
        else _publisher.Skip();
    }
    public void Dispose()
    {
        _timer.Dispose();
        _publisher.Dispose();
    }
}
