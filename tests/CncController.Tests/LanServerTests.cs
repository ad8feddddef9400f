/*
 * Starts a LanServer on a free loopback port over a SessionHarness and talks to it over HTTP and a
 * WebSocket. Before the access code, only the code form is served. The right code sets a cookie,
 * held in a CookieContainer shared by HttpClient and the sockets, that unlocks the page, /ping,
 * the socket and uploads. Five wrong codes lock everyone out.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using CncController.App;

namespace CncController.Tests;

/// <summary>The local network page behind its code.</summary>
public sealed class LanServerTests : IAsyncLifetime
{
    /// <summary>
    /// The harness supplies the Api and Post handed to the server, and it is disposed after the
    /// server.
    /// </summary>
    readonly SessionHarness _h = new();
    readonly CookieContainer _cookies = new();
    LanServer _lan = null!;
    HttpClient _http = null!;
    Uri _base = null!;

    public async Task InitializeAsync()
    {
        // Binding port 0 gets a free port from the system. The port is released again so LanServer
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _lan = new LanServer(_h.Api, _h.Post, Path.Combine(AppContext.BaseDirectory, "ui"));
        await _lan.StartAsync(port, "123456", IPAddress.Loopback);
        Assert.Equal(LanState.Running, _lan.State);
        _base = new Uri($"http://127.0.0.1:{port}/");
        // Redirects are not followed, so the 302 after a right code can be checked.
        _http = new HttpClient(new HttpClientHandler { CookieContainer = _cookies, AllowAutoRedirect = false }) { BaseAddress = _base };
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _lan.DisposeAsync();
        _h.Dispose();
    }

    async Task<(HttpStatusCode Status, string Body)> Get(string path)
    {
        using var response = await _http.GetAsync(path);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Returns the HTTP status when the handshake is refused, or null when it connects. The caller
    /// disposes the socket either way.
    /// </summary>
    async Task<(HttpStatusCode? Refused, ClientWebSocket Socket)> Socket(string origin)
    {
        var socket = new ClientWebSocket();
        socket.Options.Cookies = _cookies;
        socket.Options.SetRequestHeader("Origin", origin);
        // This is needed so HttpStatusCode is filled in after a failed connect.
        socket.Options.CollectHttpResponseDetails = true;
        try { await socket.ConnectAsync(new Uri($"ws://{_base.Authority}/socket"), default); }
        catch (WebSocketException) { return (socket.HttpStatusCode, socket); }
        return (null, socket);
    }

    [Fact]
    public async Task TheCodeOpensThePageAndItsSocketAndUploadForThisBrowserOnly()
    {
        var (status, body) = await Get("/");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("<form method=\"get\" action=\"/\">", body);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/ping")).Status);
        // Without the cookie, the socket handshake is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Socket(_base.GetLeftPart(UriPartial.Authority))).Refused);
        (status, body) = await Get("/?code=000000");
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Contains("Wrong code.", body);

        // The right code redirects to "/" and stores the cookie in _cookies, which every later
        // request sends.
        using (var right = await _http.GetAsync("/?code=123456"))
        {
            Assert.Equal((HttpStatusCode.Redirect, "/"), (right.StatusCode, right.Headers.Location?.OriginalString));
        }
        // With the cookie, "/" serves the LanServer.LanPage file from the ui folder unchanged.
        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ui", LanServer.LanPage)), (await Get("/")).Body);
        Assert.Equal(HttpStatusCode.NoContent, (await Get("/ping")).Status);
        // The cookie alone is not enough: a foreign Origin is still refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Socket("http://elsewhere.example")).Refused);

        var (refused, socket) = await Socket(_base.GetLeftPart(UriPartial.Authority));
        using (socket)
        {
            Assert.Null(refused);
            // After "ready", the server pushes messages. Reading goes on until one named Snapshot
            // arrives, and each receive is limited to 10 s.
            await socket.SendAsync(Encoding.UTF8.GetBytes("""{"type":"ready"}"""), WebSocketMessageType.Text, true, default);
            var buffer = new byte[1 << 16];
            var received = new StringBuilder();
            while (!received.ToString().Contains("\"name\":\"Snapshot\""))
            {
                var got = await socket.ReceiveAsync(buffer, new CancellationTokenSource(10_000).Token);
                received.Append(Encoding.UTF8.GetString(buffer, 0, got.Count));
            }
        }

        // The file goes in the multipart field "file". Its name reaches the session's ProgramPath.
        using var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.ASCII.GetBytes("G0 X1\nG1 X2 F100\n")), "file", "phone.nc" } };
        using var upload = await _http.PostAsync("/?handler=Upload", form);
        Assert.Equal("""{"done":true,"text":null,"fileName":null,"toolpaths":null}""", await upload.Content.ReadAsStringAsync());
        Assert.EndsWith("phone.nc", _h.Run(() => _h.Session.ProgramPath));
    }

    [Fact]
    public async Task FiveWrongCodesLockEveryoneOutEvenWithTheRightCode()
    {
        // The codes 000000 to 000004 are each wrong.
        for (var i = 0; i < 5; i++)
            Assert.Contains("Wrong code.", (await Get($"/?code=00000{i}")).Body);
        var (status, body) = await Get("/?code=123456");
        // The sixth try is refused even though its code is right, and no cookie is set.
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Contains("Too many wrong tries. Try again in a minute.", body);
        Assert.Empty(_cookies.GetCookies(_base));
    }
}
