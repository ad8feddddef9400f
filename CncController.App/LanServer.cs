/*
 * Serves a small Kestrel web app on the local network so a phone or tablet can work with the same
 * session as the desktop program, gated by a six-digit code. A visitor sends the code as a query
 * on "/". CheckCode compares it in constant time and counts failures toward a one-minute lockout.
 * A right code is stored in an HttpOnly cookie, which Authorized compares against the current code
 * on every later request. The "/socket" endpoint pairs each WebSocket with a LocalPage created
 * through _post: received messages go to that page, and its outgoing JSON flows through a channel
 * drained by SendLoop. StartAsync and StopAsync build and tear down the WebApplication and report
 * each change through SetState.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using CncController.Remote;

namespace CncController.App;

/// <summary>
/// Malo Kestrel web mesto koje telefon i tablet otvaraju u lokalnoj mrezi. Pristup se dobija kodom
/// od sest cifara koji pise u desktop programu.
/// </summary>
public sealed class LanServer : IAsyncDisposable
{
    /// <summary>
    /// Tag passed to LocalPage and LoadUploaded so the API can tell that actions and uploads
    /// arrived over the LAN.
    /// </summary>
    public const string Origin = "lan";

    /// <summary>
    /// Port offered to callers; StartAsync always takes the port as an argument.
    /// </summary>
    public const int DefaultPort = 8090;

    public const string LanPage = "lan.html";

    /// <summary>
    /// The cookie holds the code itself, so starting with a new code makes every stored cookie fail
    /// in Authorized.
    /// </summary>
    private const string CookieName = "cnc-lan";

    /// <summary>
    /// After five wrong codes in a row, every check is refused for one minute, including a right
    /// code.
    /// </summary>
    private const int MaxFailures = 5;
    private static readonly TimeSpan LockOut = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Upper bound of 1 MiB on one reassembled WebSocket message; Serve drops the connection when
    /// it is exceeded.
    /// </summary>
    private const int MaxMessageBytes = 1048576;

    /// <summary>
    /// Web defaults give camelCase property names in the upload replies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly PageApi _api;

    /// <summary>
    /// Runs an action on the thread that owns the UI side; state events, page creation, message
    /// delivery and page disposal all go through it.
    /// </summary>
    private readonly Action<Action> _post;

    /// <summary>
    /// Folder served as static files; it also holds LanPage.
    /// </summary>
    private readonly string _uiFolder;

    private WebApplication? _app;
    /// <summary>
    /// Cancelled by StopAsync so open WebSocket sessions end before the host shuts down.
    /// </summary>
    private CancellationTokenSource? _stopping;

    /// <summary>
    /// Written by StartAsync and read on request threads; CheckCode rejects every typed code while
    /// its length is zero.
    /// </summary>
    private volatile string _code = "";

    /// <summary>
    /// Guards the failure counter and lockout time inside CheckCode.
    /// </summary>
    private readonly object _lock = new();
    private int _failures;
    private DateTime _lockedUntil;

    /// <summary>
    /// Last PagePublisher.LogBufferSize log lines, handed to each newly connected page as its
    /// starting history.
    /// </summary>
    private readonly Queue<LogLine> _recentLog = new();

    public LanServer(PageApi api, Action<Action> post, string uiFolder)
    {
        _api = api;
        _post = post;
        _uiFolder = uiFolder;
        // Subscribed in the constructor, so lines are buffered even while the server is off; the
        // oldest lines drop once the count passes the limit.
        api.Session.Logged += (time, text) =>
        {
            _recentLog.Enqueue(new LogLine(time, text));
            while (_recentLog.Count > PagePublisher.LogBufferSize)
                _recentLog.Dequeue();
        };
    }

    public LanState State { get; private set; } = LanState.Off;

    /// <summary>
    /// Zasto ne radi kad State nije Running.
    /// </summary>
    public string? Error { get; private set; }

    /// <summary>
    /// Broj vrata na kojima sluzba slusa.
    /// </summary>
    public int Port { get; private set; }

    public event Action? StateChanged;

    /// <summary>
    /// First entry from Urls, which lists addresses from gateway interfaces first; null when not
    /// running or when no address is found.
    /// </summary>
    public string? Url => Urls().FirstOrDefault();

    public IReadOnlyList<string> Urls()
    {
        if (State != LanState.Running)
            return Array.Empty<string>();

        var list = new List<string>();
        list.AddRange(Addresses().Select(a => $"http://{a}:{Port}"));
        return list;
    }

    /// <summary>
    /// Status line in the session language; a running server with no usable address gets its own
    /// wording instead of a URL.
    /// </summary>
    public string StateText
    {
        get
        {
            var language = _api.Session.Language;
            var prefix = Texts.T(language, "Lokalna mreža: ", "Local network: ");

            var what = State switch
            {
                LanState.Starting => Texts.T(language, "pokrećem...", "starting..."),
                LanState.Running => Url ?? Texts.T(language, "radi, ali računar nema adresu u mreži", "running, but the computer has no network address"),
                LanState.Failed => Texts.T(language, "ne radi (" + Error + ")", "not running (" + Error + ")"),
                _ => Texts.T(language, "isključena", "off"),
            };

            return prefix + what;
        }
    }

    /// <summary>
    /// Uniform over 0 to 999999 and zero-padded, so 42 becomes "000042".
    /// </summary>
    public static string NewCode()
    {
        return RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    }

    /// <summary>
    /// IPv4 addresses of interfaces that are up and not loopback or tunnel, with link-local
    /// addresses removed; an enumeration error yields an empty list.
    /// </summary>
    public static IReadOnlyList<IPAddress> Addresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Select(n => n.GetIPProperties())
                .OrderByDescending(p => p.GatewayAddresses.Any(
                    g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
                .SelectMany(p => p.UnicastAddresses.Select(u => u.Address))
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))

                // 169.254.x.x je adresa koju sistem sam sebi dodeli kad nema DHCP servera.
                .Where(a => a.GetAddressBytes() is not [169, 254, ..])
                .Distinct()
                .ToList();
        }
        catch (NetworkInformationException)
        {
            return Array.Empty<IPAddress>();
        }
    }

    /// <summary>
    /// A running server is stopped first; a null bind listens on every IPv4 address. Port changes
    /// only on success, and a failed start disposes everything and leaves state Failed with the
    /// exception message.
    /// </summary>
    public async Task StartAsync(int port, string code, IPAddress? bind = null)
    {
        if (State == LanState.Running)
            await StopAsync();

        // The new code replaces the old one at once, and the failure count restarts; a lockout
        // already in force keeps its end time.
        _code = code;
        _failures = 0;
        SetState(LanState.Starting, null);

        _stopping = new CancellationTokenSource();
        var builder = WebApplication.CreateBuilder();
        // Clearing providers keeps the hosted app from writing its own log output.
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(o =>
        {
            o.Listen(bind ?? IPAddress.Any, port);
            // The 20 MB upload cap from Upload plus 64 KB of headroom for the multipart wrapping
            // around the file.
            o.Limits.MaxRequestBodySize = 20L * 1024 * 1024 + 64 * 1024;
        });
        // A two-second shutdown timeout keeps StopAsync from waiting long on open connections.
        builder.Services.Configure<Microsoft.Extensions.Hosting.HostOptions>(o
            => o.ShutdownTimeout = TimeSpan.FromSeconds(2));

        var app = builder.Build();
        Configure(app, _stopping.Token);
        try
        {
            await app.StartAsync();
        }
        catch (Exception error)
        {
            await app.DisposeAsync();
            _stopping?.Dispose();
            _stopping = null;

            SetState(LanState.Failed, error.Message);
            return;
        }

        _app = app;
        Port = port;
        SetState(LanState.Running, null);
    }

    public async Task StopAsync()
    {
        // Cancelling first ends the socket loops so the host stop is not held up by them.
        _stopping?.Cancel();
        _stopping = null;

        if (_app is { } app)
        {
            // Cleared before awaiting so a second call does not stop the same app again; disposal
            // runs even if the stop throws.
            _app = null;
            try { await app.StopAsync(); }
            finally { await app.DisposeAsync(); }
        }

        if (State != LanState.Off)
            SetState(LanState.Off, null);
    }

    private void SetState(LanState state, string? error)
    {
        State = state;
        Error = error;
        // The event is raised through _post, so handlers run on that thread rather than the
        // caller's.
        _post(() => StateChanged?.Invoke());
    }

    private void Configure(WebApplication app, CancellationToken stopping)
    {
        // Enables the WebSocket upgrade that the "/socket" handler checks for.
        app.UseWebSockets();

        // With a code query, the code is checked and the outcome decides the reply; without one,
        // the cookie picks between the app page and the code form.
        app.MapGet("/", (HttpContext context) =>
        {
            if (context.Request.Query.TryGetValue("code", out var typed))
            {
                switch (CheckCode(typed.ToString()))
                {
                    case CodeCheck.Right:
                        context.Response.Cookies.Append(CookieName, _code, new CookieOptions
                        {
                            HttpOnly = true,
                            SameSite = SameSiteMode.Strict,
                            MaxAge = TimeSpan.FromDays(365),
                            IsEssential = true,
                        });
                        // Redirecting drops the code from the address bar, and the reload then
                        // comes in with the new cookie.
                        return Results.Redirect("/", permanent: false);

                    case CodeCheck.Locked:
                        return CodePage(Texts.T(_api.Session.Language,
                            "Previše pogrešnih pokušaja. Probaj ponovo za minut.",
                            "Too many wrong tries. Try again in a minute."));

                    default:
                        return CodePage(Texts.T(_api.Session.Language, "Pogrešan kod.", "Wrong code."));
                }
            }

            return Authorized(context) switch
            {
                false => CodePage(null),
                true => Results.File(Path.Combine(_uiFolder, LanPage), "text/html; charset=utf-8"),
            };
        });

        // Lets a client test whether its cookie still matches the current code without loading a
        // page.
        app.MapGet("/ping", (HttpContext context)
                => Authorized(context) ? Results.NoContent() : Results.Unauthorized());

        app.MapPost("/", (Delegate)Upload);

        // A plain request gets 400; a missing or stale cookie or a foreign Origin gets 401.
        app.Map("/socket", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            if (!Authorized(context) || !SameOrigin(context))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            // The session ends when the server stops or the client disconnects, whichever comes
            // first.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                stopping, context.RequestAborted);
            await Serve(socket, linked.Token);
        });

        // Assets load without a cookie check, which lets the code form fetch its stylesheet and
        // icon.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(_uiFolder),
        });
    }

    /// <summary>
    /// The cookie must match the current code byte for byte, compared in constant time.
    /// </summary>
    private bool Authorized(HttpContext context)
        => context.Request.Cookies.TryGetValue(CookieName, out var cookie)
           && cookie is not null && Same(cookie, _code);

    private static bool SameOrigin(HttpContext context)
    {
        var origin = context.Request.Headers.Origin.ToString();
        if (origin.Length == 0)
            return true;

        return string.Equals(origin, $"{context.Request.Scheme}://{context.Request.Host}",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// FixedTimeEquals takes the same time wherever the bytes differ; inputs of different length
    /// compare unequal.
    /// </summary>
    private static bool Same(string a, string b)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    /// <summary>
    /// The typed code is trimmed first. Trace: the fifth wrong try in a row sets a one-minute
    /// lockout and resets the count to zero; during that minute every try returns Locked without
    /// counting; afterwards five more wrong tries are needed to lock again.
    /// </summary>
    private CodeCheck CheckCode(string typed)
    {
        lock (_lock)
        {
            if (DateTime.UtcNow < _lockedUntil)
                return CodeCheck.Locked;

            if (_code.Length > 0 && Same(typed.Trim(), _code))
            {
                _failures = 0;
                return CodeCheck.Right;
            }

            if (++_failures >= MaxFailures)
            {
                _failures = 0;
                _lockedUntil = DateTime.UtcNow + LockOut;
            }

            return CodeCheck.Wrong;
        }
    }

    private enum CodeCheck { Right, Wrong, Locked }

    /// <summary>
    /// Builds the code form with every translated text HTML-encoded; it returns 200 for a plain
    /// visit and 401 when an error message is shown.
    /// </summary>
    private IResult CodePage(string? error)
    {
        static string E(string text) => WebUtility.HtmlEncode(text);

        var language = _api.Session.Language;
        var html = $"""
            <!doctype html>
            <html lang="{Languages.Code(language)}" data-bs-theme="dark">
            <head>
                <meta charset="utf-8" />
                <meta name="viewport" content="width=device-width, initial-scale=1" />
                <title>The Lorletro Workshop CNC</title>
                <link rel="icon" href="favicon.ico" sizes="any" />
                <link rel="stylesheet" href="lib/bootstrap/dist/css/bootstrap.min.css" />
                <link rel="stylesheet" href="css/site.css" />
            </head>
            <body>
                <header class="statusbar">
                    <div class="brand">
                        <span class="brand-name">THE <span>LORLETRO</span> WORKSHOP</span>
                        <span class="brand-tool">CNC Controller</span>
                    </div>
                </header>
                <main class="page">
                    <section class="card" style="max-width: 24rem; margin: 2rem auto">
                        <div class="card-body">
                            <h1 class="card-title mb-2">{E(Texts.T(language, "Kod za pristup", "Access code"))}</h1>
                            <p class="small text-muted">{E(Texts.T(language, "Upiši kod od 6 cifara koji piše u desktop programu, kod „Lokalna mreža“. Na ovom uređaju se upisuje samo jednom.", "Enter the 6-digit code shown in the desktop program, under \"Local network\". It is entered only once on this device."))}</p>
                            {(error == null ? "" : "<div class=\"alert alert-warning py-2 small\">" + E(error) + "</div>")}
                            <form method="get" action="/">
                                <input name="code" class="form-control mb-2" inputmode="numeric" autocomplete="one-time-code" maxlength="6" required autofocus
                                       aria-label="{E(Texts.T(language, "Kod", "Code"))}" />
                                <button type="submit" class="btn btn-wood w-100">{E(Texts.T(language, "Otvori", "Open"))}</button>
                            </form>
                        </div>
                    </section>
                </main>
            </body>
            </html>
            """;

        return Results.Content(html, "text/html; charset=utf-8", Encoding.UTF8, error == null ? 200 : 401);
    }

    /// <summary>
    /// Needs a valid cookie, same origin, the query handler=Upload and form content. A missing,
    /// empty or over-20 MB "file" gets a failed UploadReply; otherwise the bytes are loaded on the
    /// session thread and LoadUploaded's reply is returned as JSON.
    /// </summary>
    private async Task<IResult> Upload(HttpContext context)
    {
        const long MaxFileBytes = 20L * 1024 * 1024;

        if (!Authorized(context) || !SameOrigin(context))
            return Results.Unauthorized();

        if (context.Request.Query["handler"] != "Upload" || !context.Request.HasFormContentType)
            return Results.BadRequest();

        var language = _api.Session.Language;
        var form = await context.Request.ReadFormAsync(context.RequestAborted);
        var file = form.Files.GetFile("file");
        if (file is null || file.Length <= 0)
            return Results.Json(new UploadReply(false, Texts.T(language, "Izaberi fajl.", "Choose a file."), null, null), Json);

        if (file.Length > MaxFileBytes)
            return Results.Json(new UploadReply(false,
                Texts.T(language, "Fajl je veći od ", "The file is larger than ") + $"{MaxFileBytes / 1048576} MB.", null, null), Json);

        // The length is at most 20 MB at this point, so the int cast fits.
        using var content = new MemoryStream((int)file.Length);
        await file.CopyToAsync(content, context.RequestAborted);

        var uploaded = new UploadedFile(file.FileName, content.ToArray());
        var reply = await _api.OnSessionThread(() => _api.LoadUploaded(uploaded, Origin));
        return Results.Json(reply, Json);
    }

    /// <summary>
    /// The page is assigned inside a posted action and reached later through the captured variable;
    /// the null checks cover actions that find no page.
    /// </summary>
    private async Task Serve(WebSocket socket, CancellationToken cancel)
    {
        var outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
        {
            SingleReader = true,
        });

        LocalPage? page = null;
        _post(() =>
        {
            page = new LocalPage(_api, _post, json => outbox.Writer.TryWrite(json), Origin,
                _recentLog.ToArray());
        });

        // Sending runs alongside the receive loop below.
        var sending = SendLoop(socket, outbox.Reader, cancel);
        try
        {
            var buffer = new byte[16 * 1024];
            // Collects frames until EndOfMessage, then is emptied for the next message.
            var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult got;
                try
                {
                    got = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel);
                }
                catch (Exception error) when (error is WebSocketException or OperationCanceledException or IOException)
                {
                    break;
                }

                if (got.MessageType == WebSocketMessageType.Close)
                    break;

                message.Write(buffer, 0, got.Count);
                // Checked after each frame, so the connection ends as soon as the collected text
                // passes 1 MiB.
                if (message.Length > MaxMessageBytes)
                    break;

                if (!got.EndOfMessage)
                    continue;

                // GetBuffer avoids a copy; only the first Length bytes are valid, and SetLength(0)
                // reuses the same buffer.
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                _post(() => page?.Receive(text));
            }
        }
        finally
        {
            // The page is disposed and the channel completed, so SendLoop finishes its queued
            // messages and exits before the close handshake is tried with a one-second limit.
            _post(() => page?.Dispose());
            outbox.Writer.TryComplete();
            await sending;

            if (socket.State == WebSocketState.Open)
            {
                try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(1)); }
                catch (Exception error) when (error is WebSocketException or TimeoutException or IOException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Sends each JSON string as one complete text frame; it stops when the socket is no longer
    /// open, the channel completes or the token is cancelled, swallowing the listed socket errors.
    /// </summary>
    private static async Task SendLoop(WebSocket socket, ChannelReader<string> outbox, CancellationToken cancel)
    {
        try
        {
            await foreach (var json in outbox.ReadAllAsync(cancel))
            {
                if (socket.State != WebSocketState.Open)
                    return;

                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, cancel);
            }
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException or IOException)
        {
        }
    }

    /// <summary>
    /// Disposal is a full StopAsync, so the event is raised unless the state was already Off.
    /// </summary>
    public async ValueTask DisposeAsync()
        => await StopAsync();
}
