/*
 * Hosts the controller's HTML page in a WebView2 control and ties it to one MachineSession. The
 * constructor builds the session, the shared PageApi, the remote link, the LAN server and the
 * updater, and subscribes ShowPageHost to their change events. No window handle exists yet, so
 * nothing touches WebView2 there. OnShown then runs in a fixed order: terms, interrupted job,
 * remote access, LAN server, the page, and update checks. Callbacks from other threads reach the
 * window only through OnUi. Closing and updating both end in SaveOnExit, which stops the LAN
 * server and stores the window placement.
 */
using System.Diagnostics;
using System.Text.Json;
using CncController.App;
using CncController.Remote;
using GrblCore;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CncController.WinForms;

/// <summary>
/// Showing these program's windows: its page, and the simulator.
/// </summary>
///
/// <remarks>
/// The machine and everything it does lived in <see cref="MachineSession"/>, and the
/// pages - this one, the local page and the remote one,
/// are the same files. These windows are only where the pages are shown
/// and from which a CNC machine is read.
/// </remarks>
///
/// <remarks>
/// The page is the same file the remote one and the local page use, shown in
/// WebView2 from a folder next to the program, and files the user is saving
/// are let out of it.
/// </remarks>
public class MainForm : Form
{
    /// <summary>
    /// The session owns the settings, language, log and job. Every settings change made in this
    /// window is written out through _session.SaveSettings.
    /// </summary>
    private readonly MachineSession _session;
    /// <summary>
    /// One PageApi is shared by LocalPage, RemoteLink and LanServer, so all three pages make their
    /// requests against the same session.
    /// </summary>
    private readonly PageApi _api;
    private readonly RemoteLink _remote;
    private readonly LanServer _lan;
    private readonly AppUpdates _updates;
    /// <summary>
    /// Created only when the session is open on the simulator port, and replaced when the session's
    /// Simulator instance changes.
    /// </summary>
    private SimulatorForm? _simulatorForm;
    /// <summary>
    /// Added to components, so disposing components also disposes this timer.
    /// </summary>
    private readonly System.Windows.Forms.Timer _jobTimer;

    /// <summary>
    /// Because this is constant false, RemoteAccessAvailable depends only on the saved address and
    /// key.
    /// </summary>
    private const bool BuiltWithWebsite = false;

    /// <summary>
    /// Set once in the constructor. Entering an address and key in the dialog later does not make
    /// remote access available until the next start.
    /// </summary>
    private readonly bool RemoteAccessAvailable;
    private System.ComponentModel.IContainer components;
    private AppSettings Settings => _session.Settings;
    /// <summary>
    /// The page keeps the log it has, and this program keeps its own copy of it, so that
    /// a page brought up while the program is running already has its lines.
    /// </summary>
    private readonly Queue<LogLine> _recentLog = new();

    // ---- The page ----

    /// <summary>The name it is given to, inside WebView2 .</summary>
    private const string PageHost = "cnc.desktop";

    /// <summary>Microsoft's page for downloading it, on this machine that doesn't have it.</summary>
    private const string WebView2Download = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    private WebView2? _webView;

    /// <summary>The page while it is being shown, which brings it the program's requests.</summary>
    private LocalPage? _page;

    /// <summary>
    /// What has been put on the page, so that it is not put again when it is the same.
    /// </summary>
    private HostState? _shownHost;

    /// <summary>
    /// What is on the page besides the page: whether remote access can be turned on, its
    /// text and how well it is going, the version number and whether there is a newer one
    /// - everything the header shows but every visit reads anyway. Here rather than read
    /// there, for the same reason all of this is read here, and not on every visit.
    /// </summary>
    private sealed record HostState(
        bool RemoteAvailable,
        string RemoteText, int RemoteTone,
        string LanText, int LanTone,
        string VersionText, string? UpdateText, int UpdateTone);

    /// <summary>
    /// Every visible string in this window is given in both languages. Texts.T chooses between them
    /// using the session's language at the moment of the call.
    /// </summary>
    private string T(string bosnian, string english) => Texts.T(_session.Language, bosnian, english);
    /// <summary>
    /// Twelve hours is 43,200,000 ms, which fits in the int Interval of the timer created in
    /// StartUpdateChecks.
    /// </summary>
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(12);

    public MainForm()
    {
        // Must run first, because it creates components, which the job timer below is added to.
        InitializeComponent();
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        // ---- The machine, then everything that is done with it, on top of it ----

        _session = new MachineSession(
            AppSettings.Load(AppData.SettingsFile), PositionMemory.Load(AppData.PositionFile),
            AppData.LogFolder, OnUi);

        // ---- The page, and the pages it is given ----

        _session.Logged += (time, text) =>
        {
            // Keeps only the newest 300 lines; adding the 301st drops the oldest. A page created
            // later is therefore seeded with at most 300 lines.
            _recentLog.Enqueue(new LogLine(time, text));
            while (_recentLog.Count > PagePublisher.LogBufferSize) _recentLog.Dequeue();
        };
        // Subscribed before ShowPageHost, so on each session change the simulator window is
        // checked before the header is refreshed.
        _session.Changed += ShowSimulatorIfConnected;

        // The same OnUi callback goes to every service, so their events are brought back to the
        // window thread.
        _api = new PageApi(_session, OnUi, AppData.UploadFolder);
        _remote = new RemoteLink(_api, OnUi);
        _remote.StateChanged += ShowPageHost;

        // Remote access is offered only when the settings hold both an address and a key.
        RemoteAccessAvailable = !BuiltWithWebsite && Settings.RemoteUrl is { Length: > 0 } &&
                                Settings.RemoteKey is { Length: > 0 };

        // The page on the local network, brought up on request and kept running afterwards.

        _lan = new LanServer(_api, OnUi, Path.Combine(AppContext.BaseDirectory, "ui"));
        // Both links report state changes through ShowPageHost, which sends to the page only when
        // the header's values actually differ.
        _lan.StateChanged += ShowPageHost;

        _updates = new AppUpdates(Settings.UpdateUrl);
        _updates.Changed += ShowPageHost;            // it appears as soon as there is one
        _session.Changed += ShowPageHost;             // it cannot be applied while a job runs

        // A Forms timer fires through the message loop, so _session.Tick runs on the UI thread
        // four times a second.
        _jobTimer = new System.Windows.Forms.Timer(components) { Interval = 250 };
        _jobTimer.Tick += (_, _) => _session.Tick();
        _jobTimer.Start();

        // Logged after the Logged handler is attached, so this line is also in _recentLog for the
        // page.
        _session.Log(T("Program pokrenut.", "Program started."));
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Runs in OnLoad, before the window first appears, so the saved bounds are already in
        // place when it shows.
        RestoreWindow();
    }

    /// <summary>
    /// The page comes when the window has one: WebView2 needs its window's handle, so
    /// neither the page nor the remote one can be started in the constructor.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        // If the terms are declined, the window is already closing and none of the steps below
        // run, not even the Shown handlers (Program's "Open with" file).
        if (!AcceptTerms()) return;
        base.OnShown(e);
        // Loaded before remote access, the LAN server and the page are started.
        _session.LoadInterruptedJob();
        StartRemote();
        _ = StartLanAsync();                  // the page on the local network, if it is on
        _ = ShowPageAsync();                   // asynchronous: WebView2 starts its browser here
        StartUpdateChecks();
    }

    // ---- Remote access ----

    private void StartRemote()
    {
        // Runs only when remote access is offered, switched on, and has both an address and a key.
        // Any other combination stops it, so calling this again after a change can either start or
        // stop the link.
        if (RemoteAccessAvailable && Settings.RemoteEnabled && Settings.RemoteUrl is { Length: > 0 } &&
            Settings.RemoteKey is { Length: > 0 })
            _remote.Start(Settings.RemoteUrl, Settings.RemoteKey);
        else
            _remote.Stop();
        // Refreshes the header straight away with the new state.
        ShowPageHost();
    }

    private void ShowRemoteSettings()
    {
        using var dialog = new RemoteDialog(Settings, _remote.StateText);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // If nothing changed, returning here avoids saving, logging and restarting the remote
        // link.
        if (dialog.RemoteEnabled == Settings.RemoteEnabled && dialog.Url == Settings.RemoteUrl && dialog.Key == Settings.RemoteKey) return;

        Settings.RemoteEnabled = dialog.RemoteEnabled;
        Settings.RemoteUrl = dialog.Url;
        Settings.RemoteKey = dialog.Key;
        _session.SaveSettings();

        _session.Log(dialog.RemoteEnabled ? T("Daljinski pristup uključen: ", "Remote access on: ") + dialog.Url : T("Daljinski pristup isključen.", "Remote access off."));
        StartRemote();
    }

    // ---- The simulator ----

    /// <summary>
    /// The simulator window appears when the program connects to the simulator. It never
    /// decides when a job is done: that is the machine's answer, which comes afterwards.
    /// </summary>
    private void ShowSimulatorIfConnected()
    {
        // Only an open session on the simulator port opens this window; a real machine never does.
        if (!_session.IsOpen || !MachineSession.IsSimulatorPort(_session.PortName)) return;
        // A new connection can bring a new Simulator object. The window is rebuilt only when the
        // object it shows differs, so repeated Changed events leave it alone.
        if (!ReferenceEquals(_simulatorForm?.Simulator, _session.Simulator))
            ShowSimulatorForm();
    }

    private void ShowSimulatorForm()
    {
        // A window tied to an old Simulator is disposed, not reused.
        if (_simulatorForm is not null && !ReferenceEquals(_simulatorForm.Simulator, _session.Simulator))
        {
            _simulatorForm.Dispose();
            _simulatorForm = null;
        }
        if (_simulatorForm is null)
        {
            _simulatorForm = new SimulatorForm(_session.Simulator, _session.Language) { Owner = this };
            // Placed so its right edge sits 30 px inside the main window's right edge, 90 px below
            // its top. Owner keeps it above the main window.
            _simulatorForm.Location = new Point(Right - _simulatorForm.Width - 30, Top + 90);
        }
        // Also called on an existing window, so a hidden one appears again.
        _simulatorForm.Show();
    }

    /// <summary>
    /// The open and save dialogs' filter, with the G-code extensions first, because that
    /// is what the program is built for. The chooser has no G-code type at all.
    /// </summary>
    private string GCodeFilter =>
        "G-code (*.tap;*.nc;*.gcode;*.ngc;*.txt)|*.tap;*.nc;*.gcode;*.ngc;*.txt|" +
        T("Svi fajlovi", "All files") + " (*.*)|*.*";

    private void OpenFile()
    {
        if (!_session.CanLoadFile) return;    // a job is running

        using var dialog = new OpenFileDialog
        {
            Title = T("Otvori G-code fajl", "Open a G-code file"),
            Filter = GCodeFilter,
        };
        // A remembered folder that no longer exists is ignored, and the dialog uses its default.
        if (Directory.Exists(Settings.LastFolder)) dialog.InitialDirectory = Settings.LastFolder;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // The folder is remembered before loading, so it is kept even if loading then fails.
        Settings.LastFolder = Path.GetDirectoryName(dialog.FileName);
        _session.SaveSettings();
        LoadFile(dialog.FileName);
    }

    /// <summary>
    /// An ArtCAM fileoriginally cut on a milling machine is turned with its mill
    /// heights, which are not laser powers, so the program offers to turn it for the
    /// laser in the same step it opens it.
    /// </summary>
    public void LoadFile(string path)
    {
        try
        {
            // Every line is read once here, and the same array is passed both to the check and to
            // the conversion.
            var lines = File.ReadAllLines(path);
            if (ArtCamLaserConverter.NeedsConversion(lines))
            {
                var converted = ConvertForLaser(path, lines);
                // Null means one of the two dialogs was cancelled. In that case nothing is loaded,
                // not even the original file.
                if (converted is null) return;
                // From here on the session loads the saved laser file instead of the original.
                path = converted;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught, including those thrown while writing the
            // converted file. The message shows the exception text under a translated heading.
            MessageBox.Show(this, T("Greška s fajlom:", "File error:") + "\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Reached with either the original path or the converted file's path.
        _session.LoadFile(path);
    }

    /// <summary>
    /// Reads the file's toolpaths, asks what feed each should be cut at, and saves the
    /// result beside the original, which is not changed. Returns the saved file's
    /// path, or null when the conversion was not wanted.
    /// </summary>
    private string? ConvertForLaser(string path, string[] lines)
    {
        var toolpaths = ArtCamLaserConverter.FindToolpaths(lines);

        IReadOnlyList<int> feeds;
        using (var dialog = new LaserConvertDialog(Path.GetFileName(path), toolpaths,
            Settings.FirstToolpathFeed, Settings.OtherToolpathsFeed, _session.Language))
        {
            // Cancelling the feed dialog returns before any setting is changed.
            if (dialog.ShowDialog(this) != DialogResult.OK) return null;
            feeds = dialog.FeedRates;
        }
        // The first two feeds become next time's defaults. For example, feeds 1200 / 800 / 600
        // store 1200 and 800, and further values are not kept.
        Settings.FirstToolpathFeed = feeds[0];
        if (feeds.Count > 1) Settings.OtherToolpathsFeed = feeds[1];
        _session.SaveSettings();

        // Suggests the same folder and name plus a suffix, so "part.tap" becomes "part -
        // laser.tap".
        using var save = new SaveFileDialog
        {
            Title = T("Spremi fajl za laser", "Save the file for the laser"),
            Filter = GCodeFilter,
            InitialDirectory = Path.GetDirectoryName(path),
            FileName = Path.GetFileNameWithoutExtension(path) + " - laser" + Path.GetExtension(path),
        };

        // Cancelling here still leaves the feeds saved above.
        if (save.ShowDialog(this) != DialogResult.OK) return null;
        // WriteAllLines replaces any existing file of that name.
        File.WriteAllLines(save.FileName, ArtCamLaserConverter.Convert(lines, feeds));
        _session.Log(T($"Konvertovano za laser ({toolpaths.Count} putanja, feed {string.Join(" / ", feeds)}) i spremljeno: {save.FileName}", $"Converted for the laser ({toolpaths.Count} toolpaths, feed {string.Join(" / ", feeds)}) and saved: {save.FileName}"));
        return save.FileName;
    }

    // ---- Closing ----

    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Asks only while a job is active. Answering No cancels the close and saves nothing.
        if (_session.JobActive && !Confirm(T("Posao je u toku. Zatvoriti program i prekinuti slanje?", "A job is running. Close the program and stop sending?")))
        {
            e.Cancel = true;
            return;
        }

        // Every close that is not cancelled saves the settings.
        SaveOnExit();
    }

    private void SaveOnExit()
    {
        _session.Log(T("Program zatvoren.", "Program closed."));
        // The LAN server is stopped before saving, with a wait of at most 3 seconds.
        StopLan();
        // When maximized or minimized, Bounds is not the normal size, so RestoreBounds is stored
        // instead. Maximized is kept as a separate flag.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        Settings.Window = new WindowPlacement(bounds.X, bounds.Y, bounds.Width, bounds.Height, WindowState == FormWindowState.Maximized);
        _session.SaveSettings();
    }

    /// <summary>
    /// The window comes back where it was closed. A window from a screen that is no
    /// longer there would open somewhere off the screen, so then it is left where the
    /// program would put it anyway.
    /// </summary>
    private void RestoreWindow()
    {
        var placement = Settings.Window;
        if (placement is null) return;                 // the first run: Windows chooses

        // Width and height are raised to at least MinimumSize. A saved 800×600 comes back as
        // 980×742.
        var bounds = new Rectangle(
            placement.X, placement.Y,
            Math.Max(placement.Width, MinimumSize.Width),
            Math.Max(placement.Height, MinimumSize.Height));

        // Any overlap with any screen's working area counts as visible, even a sliver.
        var visible = Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(bounds));
        if (!visible) return;

        // Manual placement is required, or the CenterScreen start position set in
        // InitializeComponent would override these bounds.
        StartPosition = FormStartPosition.Manual;
        Bounds = bounds;
        // Maximizing after setting Bounds keeps those bounds as the size the window returns to
        // when restored.
        if (placement.Maximized) WindowState = FormWindowState.Maximized;
    }

    private bool Confirm(string question) =>
        MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>
    /// Serial data and the job and simulator timers arrive on other threads; the
    /// window is touched only on its own.
    /// </summary>
    private void OnUi(Action action)
    {
        // Calls that arrive before the handle exists, or after disposal, are dropped rather than
        // queued.
        if (IsDisposed || !IsHandleCreated) return;
        // BeginInvoke queues the action without waiting, so worker threads never block on the
        // window. Even a call made on the UI thread runs later, not at once.
        try { BeginInvoke(action); } catch (InvalidOperationException) { /* closed under us */ }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Components holds the job timer and the update timer, so both stop here.
            components?.Dispose();
            _page?.Dispose();
            _remote.Dispose();
            // The session is disposed last, after the page and the remote link that work with it.
            _session.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        SuspendLayout();
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(17, 24, 33);
        ClientSize = new Size(1300, 782);
        MinimumSize = new Size(980, 742);
        Name = "MainForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "The Lorletro Workshop - CNC Controller";
        FormClosing += MainForm_FormClosing;
        ResumeLayout(false);
    }

    // ---- The page on the local network ----

    /// <summary>
    /// Brings the page up on its address, or takes it down, and writes in the log where
    /// it is.
    /// </summary>
    private async Task StartLanAsync()
    {
        // When LAN access is off, the server is stopped and nothing is logged here.
        if (!Settings.LanEnabled) { await _lan.StopAsync(); return; }

        // A code typed by hand - settings.json is text, and can be edited - has to be six
        // digits, however the page is asked.

        if (Settings.LanCode is not { Length: 6 })
        {
            // Any code that is not exactly six characters long is replaced with a new one, which
            // is saved before the server starts.
            Settings.LanCode = LanServer.NewCode();
            _session.SaveSettings();
        }
        await _lan.StartAsync(Settings.LanPort, Settings.LanCode);

        // Logs the address if the server came up, or the state text if it did not. A null Url
        // shows as "-".
        _session.Log(_lan.State == LanState.Running
            ? T("Stranica u lokalnoj mreži: ", "Page in the local network: ") + (_lan.Url ?? "-")
            : _lan.StateText);
    }

    private void ShowLanSettings()
    {
        using var dialog = new LanDialog(Settings, _lan.StateText);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // If nothing changed, the server is not restarted and nothing is saved.
        if (dialog.LanEnabled == Settings.LanEnabled && dialog.Port == Settings.LanPort && dialog.Code == Settings.LanCode) return;

        Settings.LanEnabled = dialog.LanEnabled;
        Settings.LanPort = dialog.Port;
        Settings.LanCode = dialog.Code;
        _session.SaveSettings();

        // Only switching off is logged here, because StartLanAsync logs nothing in that case.
        if (!dialog.LanEnabled) _session.Log(T("Pristup u lokalnoj mreži isključen.", "Access in the local network off."));
        // Not awaited: the dialog's handler returns at once, and the server starts in the
        // background.
        _ = StartLanAsync();
    }

    /// <summary>
    /// Async and a bounded wait, both: the program closes in step with the page, and UI
    /// interaction can hold it up for a while after - not forever.
    /// </summary>
    private void StopLan() =>
        Task.Run(_lan.StopAsync).Wait(TimeSpan.FromSeconds(3));

    // ---- The page ----

    /// <summary>
    /// Shows the page in WebView2 , or asks for the page WebView2 itself runs on.
    /// </summary>
    private async Task ShowPageAsync()
    {
        // Used only to find out whether the runtime is installed; the version string is thrown
        // away.
        try { CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (WebView2RuntimeNotFoundException)
        {
            CloseWithoutPage(T("Programu treba Microsoft Edge WebView2 Runtime, a na ovom računaru ga nema (na Windowsu 10 i 11 je obično već tu).", "The program needs the Microsoft Edge WebView2 Runtime, which this computer doesn't have (Windows 10 and 11 usually have it)."));
            return;
        }

        // Any failure while creating the page, except running out of memory, ends in
        // CloseWithoutPage.
        try { await CreatePageAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)

        // WebView2 throws on a bad environment, a page missing, and a few other ways
        // at once - all of them the same answer: there is no page to show.

        {
            CloseWithoutPage(T("Stranica programa se nije mogla pokrenuti (WebView2): ", "The program's page couldn't start (WebView2): ") + ex.Message);
        }
    }

    /// <summary>
    /// Without a page the program has nothing to be shown in, so this has to say so in a
    /// message, not only in the log, and offer WebView2's download page.
    /// </summary>
    private void CloseWithoutPage(string reason)
    {
        // Logged first, so the reason is kept even though the window then closes.
        _session.Log(reason);
        if (MessageBox.Show(this,
                reason + Environment.NewLine + Environment.NewLine + T("Otvoriti Microsoftovu stranicu za preuzimanje WebView2?", "Open Microsoft's WebView2 download page?"),
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
            OpenInBrowser(new Uri(WebView2Download));

        // Closes whatever the answer. FormClosing still runs, so a running job still asks for
        // confirmation.
        Close();
    }

    private async Task CreatePageAsync()
    {
        // Added to the window before the browser is created, and its own field is set before
        // anything can fail.
        var view = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(view);
        _webView = view;

        // The browser's data - cookies, local storage - is the program's own, in the
        // user's folder, where nothing but this program writes to it.
        var environment = await CoreWebView2Environment.CreateAsync(
            userDataFolder: Path.Combine(AppData.Folder, "webview"));
        // The browser is created with the data folder chosen above; CoreWebView2 is usable only
        // after this await.
        await view.EnsureCoreWebView2Async(environment);
        var core = view.CoreWebView2;

        var settings = core.Settings;
        // Browser keys, menus, status bar, zoom and developer tools are all off, so the page
        // behaves as the program's window rather than a browser tab.
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.AreDevToolsEnabled = false;

        // The page loads from the folder next to the program, under its own name; every
        // other address belongs outside this program, and is refused or handed to the
        // user's own browser instead.
        core.SetVirtualHostNameToFolderMapping(
            PageHost, Path.Combine(AppContext.BaseDirectory, "ui"),
            CoreWebView2HostResourceAccessKind.Deny);

        // An absolute address on any host other than PageHost is cancelled and passed to
        // OpenInBrowser. Blob addresses and addresses that don't parse as absolute are left to
        // load.
        core.NavigationStarting += (_, e) =>
        {
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && uri.Scheme != "blob" && uri.Host != PageHost)
            {
                e.Cancel = true;
                OpenInBrowser(uri);
            }
        };
        // WebView2 never opens windows of its own; Handled stops that, and a parseable address
        // goes to OpenInBrowser.
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) OpenInBrowser(uri);
        };

        // A file being saved anywhere on the machine - the G-code file, the log - comes
        // as an offer of a place to save it, asked for on the UI thread, where the file
        // save dialog belongs.

        core.DownloadStarting += (_, e) =>
        {
            // The deferral keeps the download waiting while the dialog, queued through OnUi, is
            // open.
            var deferral = e.GetDeferral();
            var suggested = e.ResultFilePath;
            OnUi(() =>
            {
                // Disposing the deferral at the end of this lambda releases the download only
                // after ResultFilePath, Handled or Cancel has been set.
                using var _ = deferral;
                using var dialog = new SaveFileDialog
                {
                    Title = T("Spremi fajl", "Save the file"),
                    Filter = T("Tekst", "Text") + " (*.txt)|*.txt|" + T("Svi fajlovi", "All files") + " (*.*)|*.*",
                    FileName = Path.GetFileName(suggested),
                };
                if (Directory.Exists(Settings.LastFolder)) dialog.InitialDirectory = Settings.LastFolder;

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Only a chosen name replaces the suggested path. Cancelling the dialog
                    // cancels the download.
                    e.ResultFilePath = dialog.FileName;
                    e.Handled = true;
                    _session.Log(T("Spremljeno: ", "Saved: ") + dialog.FileName);
                }
                else e.Cancel = true;
            });
        };

        // The recent log is copied here. Lines that reach _recentLog later do not change what the
        // page was given.
        _page = new LocalPage(_api, OnUi, json =>
        {
            // A job and the serial port send page updates from other threads; the window
            // itself is only spoken to on its own.
            if (!view.IsDisposed) core.PostWebMessageAsJson(json);
        }, recentLog: [.. _recentLog]);
        // These four names are all the page can call in the window. Three return null, and Update
        // returns StartUpdate's answer.
        _page.AddHostMethod("OpenFile", _ => { OpenFile(); return null; });
        _page.AddHostMethod("RemoteSettings", _ => { ShowRemoteSettings(); return null; });
        _page.AddHostMethod("LanSettings", _ => { ShowLanSettings(); return null; });
        _page.AddHostMethod("Update", _ => StartUpdate());

        // The page's requests arrive as JSON and are answered back as JSON through the same
        // message channel.
        core.WebMessageReceived += (_, e) =>
        {
            var json = e.WebMessageAsJson;
            // Each message is passed to the page on the UI thread; the ?. skips it once _page is
            // null.
            OnUi(() => _page?.Receive(json));
        };

        ShowPageHost();          // before the page's first request, which would otherwise be answered without it
        // The page loads from the ui folder through the mapped host name.
        core.Navigate($"https://{PageHost}/desktop.html");
        view.Focus();
    }

    /// <summary>
    /// Tells the page what only the program's window can know - whether remote access
    /// can be turned on, and how it is going - once it is something the page was shown
    /// and the value has changed.
    /// </summary>
    private void ShowPageHost()
    {
        // A whole HostState is built on every call. Records compare member by member, so a second
        // LAN event with the same text and tone sends nothing.
        var (versionText, updateText, updateTone) = UpdateText();
        var host = new HostState(
            RemoteAccessAvailable, _remote.StateText,
            _remote.State switch { RemoteState.Connected => (int)Tone.Green, RemoteState.Failed => (int)Tone.Red, RemoteState.Connecting => (int)Tone.Muted, _ => (int)Tone.Grey },
            _lan.StateText,
            _lan.State switch { LanState.Running => (int)Tone.Green, LanState.Failed => (int)Tone.Red, LanState.Starting => (int)Tone.Muted, _ => (int)Tone.Grey },
            VersionText: versionText, UpdateText: updateText, UpdateTone: (int)updateTone);
        // Until the page exists nothing is stored in _shownHost, so the first call after the page
        // is created always sends.
        if (_page is null || host == _shownHost) return;

        _shownHost = host;
        _page.SetHost(host);
    }

    private static void OpenInBrowser(Uri uri)
    {
        // Only http and https are opened, in the user's default browser through the shell; every
        // other scheme is ignored.
        if (uri.Scheme is "https" or "http") Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
    }

    private bool AcceptTerms()
    {
        // A value of 2 or more skips the dialog, and accepting stores 2, so the question is asked
        // only until it is accepted.
        if (Settings.AcceptedTerms >= 2) return true;

        // Opens with the current update-check choice and hands back the user's choice.
        using var dialog = new TermsDialog(_session.Language, Settings.CheckForUpdates);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            // Declining closes the window, and the caller skips every startup step.
            Close();
            return false;
        }

        Settings.AcceptedTerms = 2;
        Settings.CheckForUpdates = dialog.CheckForUpdates;
        _session.SaveSettings();
        return true;
    }

    private void StartUpdateChecks()
    {
        // With update checks off, no check runs and no timer is created for this run.
        if (!Settings.CheckForUpdates) return;

        // The first check runs at once; later ones run every 12 hours through a timer owned by
        // components.
        _ = _updates.CheckAsync();
        var timer = new System.Windows.Forms.Timer(components) { Interval = (int)UpdateCheckInterval.TotalMilliseconds };
        timer.Tick += (_, _) => _ = _updates.CheckAsync();
        timer.Start();
    }

    /// <summary>
    /// The version text is always returned; the update text is null when there is nothing to offer.
    /// </summary>
    private (string Version, string? Text, Tone Tone) UpdateText() =>
        _updates.State switch
        {
            UpdateState.Available => (Version(), T($"Nova verzija {_updates.NewVersion}: nadogradi", $"New version {_updates.NewVersion}: update"), Tone.Green),
            UpdateState.Downloading => (Version(), T($"Preuzimam verziju {_updates.NewVersion}... {_updates.Progress}%", $"Downloading version {_updates.NewVersion}... {_updates.Progress}%"), Tone.Muted),
            UpdateState.Failed => (Version(), T($"Nadogradnja nije uspjela ({_updates.Error}), probaj ponovo", $"The update failed ({_updates.Error}), try again"), Tone.Red),
            _ => (Version(), null, Tone.Grey),
        };

    private string Version() => T("Verzija ", "Version ") + AppUpdates.CurrentVersion;

    private object? StartUpdate()
    {
        // Refused while a job runs, and the error object goes back to the page as the answer.
        if (_session.JobActive) return new { ok = false, error = T("Nadogradnja nije moguća dok posao radi.", "The update isn't possible while a job is running.") };

        // The download runs in the background. The page gets null at once and follows progress
        // through the header.
        _ = UpdateAsync();
        return null;
    }

    private async Task UpdateAsync()
    {
        if (!await _updates.DownloadAsync()) return;
        // Checked again after downloading, because a job may have started while the download ran.
        if (_session.JobActive) return;

        _session.Log(T($"Nadogradnja na verziju {_updates.NewVersion}, program se ponovo pokreće.", $"Updating to version {_updates.NewVersion}, the program restarts."));
        // Disconnects and saves settings and window placement before the updater restarts the
        // program.
        _session.Disconnect();
        SaveOnExit();
        _updates.ApplyAndRestart();
    }
}
