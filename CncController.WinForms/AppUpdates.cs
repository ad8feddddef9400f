/*
 * The program's updates through Velopack: checks the release feed at UpdateUrl, downloads the newer
 * version with its progress, and applies it with a restart. A copy not installed through Velopack
 * (a development run) never finds one. Changed comes on the thread that created this object.
 */
using System.Reflection;
using Velopack;
using Velopack.Locators;

namespace CncController.WinForms;

public sealed class AppUpdates
{
    private readonly UpdateManager _manager;
    /// <summary>The creator's thread (MainForm's UI thread), where Changed is raised.</summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private UpdateInfo? _update;

    public AppUpdates(string url) => _manager = new UpdateManager(url);

    /// <summary>The installed version, or the assembly's version in a development run.</summary>
    public static string CurrentVersion { get; } =
        (VelopackLocator.IsCurrentSet ? VelopackLocator.Current.CurrentlyInstalledVersion?.ToString() : null)
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "?";

    public UpdateState State { get; private set; }
    public string? NewVersion { get; private set; }
    /// <summary>Percent of the download, 0 to 100.</summary>
    public int Progress { get; private set; }
    public string? Error { get; private set; }

    public event Action? Changed;

    /// <summary>Looks for a newer version; Available when there is one, None when not.</summary>
    public async Task CheckAsync()
    {
        if (!_manager.IsInstalled || State == UpdateState.Downloading) return;
        try
        {
            _update = await _manager.CheckForUpdatesAsync();
            NewVersion = _update?.TargetFullRelease.Version.ToString();
            Set(_update is null ? UpdateState.None : UpdateState.Available);
        }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>Downloads the version found (checking first after a failed check); true when it is ready to apply.</summary>
    public async Task<bool> DownloadAsync()
    {
        if (State == UpdateState.Downloading) return false;
        if (_update is null) await CheckAsync();
        if (_update is null) return false;
        Progress = 0;
        Set(UpdateState.Downloading);
        try
        {
            await _manager.DownloadUpdatesAsync(_update, percent => { Progress = percent; Raise(); });
            // Offered again, in case it is not applied now (a job started meanwhile).
            Set(UpdateState.Available);
            return true;
        }
        catch (Exception ex) { Fail(ex); return false; }
    }

    /// <summary>Exits, applies the downloaded version and starts it.</summary>
    public void ApplyAndRestart()
    {
        if (_update is not null) _manager.ApplyUpdatesAndRestart(_update.TargetFullRelease);
    }

    private void Fail(Exception ex)
    {
        Error = ex.Message;
        Set(UpdateState.Failed);
    }

    private void Set(UpdateState state)
    {
        State = state;
        Raise();
    }

    private void Raise()
    {
        if (_context is null) Changed?.Invoke();
        else _context.Post(_ => Changed?.Invoke(), null);
    }
}
