/*
 * STAND-IN for the remote website, which is a server of its own and not part of this project. It
 * has only what the desktop program's RemoteLink and a browser need from CncController.Remote's
 * contract: the desktop hub (the key from configuration "Remote:DesktopKey", refused with 401),
 * whose messages go on to the browsers, and the browser hub, whose calls are invoked on the one
 * connected desktop and answered with its reply. No pages, accounts or sign-in.
 *   dotnet run --project stubs/RemoteSite -- --urls http://127.0.0.1:5080 --Remote:DesktopKey=<key>
 */
using CncController.Remote;
using Microsoft.AspNetCore.SignalR;

namespace RemoteSite;

public static class Site
{
    /// <summary>The site from command-line arguments (--urls, --Remote:DesktopKey=...), not yet started.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<DesktopState>();
        builder.Services.AddSignalR()
            .AddHubOptions<DesktopHub>(o => o.MaximumReceiveMessageSize = RemoteContract.MaxDesktopMessageBytes)
            // An upload travels as base64 in JSON, plus room for the rest of the message.
            .AddHubOptions<BrowserHub>(o => o.MaximumReceiveMessageSize = (RemoteContract.MaxUploadBytes + 2) / 3 * 4 + 64 * 1024);
        var app = builder.Build();
        var key = app.Configuration["Remote:DesktopKey"];
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments(RemoteContract.DesktopHub) &&
                (key is not { Length: > 0 } || context.Request.Headers[RemoteContract.DesktopKeyHeader] != key))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });
        app.MapHub<DesktopHub>(RemoteContract.DesktopHub);
        app.MapHub<BrowserHub>(RemoteContract.BrowserHub);
        return app;
    }
}

/// <summary>The connected desktop and the latest picture it sent, for browsers that join later.</summary>
public sealed class DesktopState
{
    public volatile string? ConnectionId;
    public DateTime? LastSeen;
    public MachineSnapshot? Snapshot;
    public ToolpathData? Toolpath;

    public DesktopStatus Status => new(ConnectionId is not null, LastSeen);
}

/// <summary>The desktop program's hub: what it sends goes on to every browser under the same name.</summary>
public sealed class DesktopHub(DesktopState state, IHubContext<BrowserHub> browsers) : Hub
{
    public override Task OnConnectedAsync()
    {
        state.ConnectionId = Context.ConnectionId;
        state.LastSeen = DateTime.Now;
        return browsers.Clients.All.SendAsync(RemoteContract.DesktopStatus, state.Status);
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        // A desktop that connected since then stays the connected one.
        if (Interlocked.CompareExchange(ref state.ConnectionId, null, Context.ConnectionId) != Context.ConnectionId)
            return Task.CompletedTask;
        state.LastSeen = DateTime.Now;
        return browsers.Clients.All.SendAsync(RemoteContract.DesktopStatus, state.Status);
    }

    [HubMethodName(RemoteContract.SendSnapshot)]
    public Task Snapshot(MachineSnapshot snapshot)
    {
        state.Snapshot = snapshot;
        return browsers.Clients.All.SendAsync(RemoteContract.SendSnapshot, snapshot);
    }

    [HubMethodName(RemoteContract.SendToolpath)]
    public Task Toolpath(ToolpathData? toolpath)
    {
        state.Toolpath = toolpath;
        return browsers.Clients.All.SendAsync(RemoteContract.SendToolpath, toolpath);
    }

    /// <summary>New lines, or with <paramref name="replace"/> the recent log whole.</summary>
    [HubMethodName(RemoteContract.SendLog)]
    public Task Log(LogLine[] lines, bool replace) =>
        browsers.Clients.All.SendAsync(RemoteContract.SendLog, lines, replace);

    [HubMethodName(RemoteContract.SendNotification)]
    public Task Notify(MachineNotification notification) =>
        browsers.Clients.All.SendAsync(RemoteContract.SendNotification, notification);
}

/// <summary>The browsers' hub: each call is invoked on the connected desktop and its reply returned.</summary>
public sealed class BrowserHub(DesktopState state, IHubContext<DesktopHub> desktop) : Hub
{
    public override async Task OnConnectedAsync()
    {
        await Clients.Caller.SendAsync(RemoteContract.DesktopStatus, state.Status);
        if (state.Toolpath is { } toolpath)
            await Clients.Caller.SendAsync(RemoteContract.SendToolpath, toolpath);
        if (state.Snapshot is { } snapshot)
            await Clients.Caller.SendAsync(RemoteContract.SendSnapshot, snapshot);
    }

    [HubMethodName(RemoteContract.Command)]
    public Task<CommandReply> Command(RemoteCommand command) => Desktop<CommandReply>(RemoteContract.Command, command);

    [HubMethodName(RemoteContract.PreviewResume)]
    public Task<ResumePreview?> PreviewResume(int? line) => Desktop<ResumePreview?>(RemoteContract.PreviewResume, line);

    [HubMethodName(RemoteContract.Upload)]
    public Task<UploadReply> Upload(UploadedFile file) => file.Content.Length > RemoteContract.MaxUploadBytes
        ? throw new HubException($"The file is larger than {RemoteContract.MaxUploadBytes / (1024 * 1024)} MB.")
        : Desktop<UploadReply>(RemoteContract.Upload, file);

    [HubMethodName(RemoteContract.ReadGrblSettings)]
    public Task<GrblSettingsReply> ReadGrblSettings() => Desktop<GrblSettingsReply>(RemoteContract.ReadGrblSettings);

    [HubMethodName(RemoteContract.WriteGrblSettings)]
    public Task<GrblSettingsReply> WriteGrblSettings(GrblSettingValue[] values) =>
        Desktop<GrblSettingsReply>(RemoteContract.WriteGrblSettings, values);

    async Task<T> Desktop<T>(string method, params object?[] args)
    {
        if (state.ConnectionId is not { } id)
            throw new HubException("The desktop program is not connected.");
        try
        {
            return await desktop.Clients.Client(id).InvokeCoreAsync<T>(method, args, Context.ConnectionAborted);
        }
        catch (Exception e) when (e is not HubException)
        {
            throw new HubException("The desktop program did not answer: " + e.Message);
        }
    }
}
