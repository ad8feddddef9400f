using System;

namespace CncController.Remote;

// Messages the desktop pushes to browsers.
public sealed record LogLine(DateTime Time, string Text);
/// <summary>
/// Until is nullable, so an event may carry no end time.
/// </summary>
public sealed record JobEventInfo(DateTime Time, string Kind, int Line, DateTime? Until);
public sealed record MachineNotification(string Title, string Text, DateTime Time);
/// <summary>
/// Coordinates, Lines and Kinds are plain arrays so the toolpath serialises compactly; nothing here
/// ties their lengths together, so readers must not assume one entry per point.
/// </summary>
public sealed record ToolpathData(string FileName, double[] Coordinates, int[] Lines, int[] Kinds);

// The server announces this to browsers when the paired desktop's connection state changes.
public sealed record DesktopStatus(bool Online, DateTime? LastSeen);

// Routes and hub-method names shared between the host and the desktop client.
public static class RemoteContract
{
    // The hub the desktop connects to.
    public const string DesktopHub = "/hubs/desktop";
    // The hub browsers connect to.
    public const string BrowserHub = "/hubs/browser";

    // Shared-key header the desktop presents when it connects.
    public const string DesktopKeyHeader = "X-Desktop-Key";

    // Largest message the desktop may send (32 MiB).
    public const long MaxDesktopMessageBytes = 32L * 1024 * 1024;

    // Desktop -> server methods
    public const string SendSnapshot = "Snapshot";
    public const string SendLog = "Log";
    public const string SendToolpath = "Toolpath";
    public const string SendNotification = "Notify";

    // Browser -> server methods
    public const string Command = "Command";
    public const string PreviewResume = "PreviewResume";
    public const string Upload = "Upload";

    // Reading and writing the GRBL settings.
    public const string ReadGrblSettings = "ReadGrblSettings";
    /// <summary>
    /// Writing settings goes through the same browser hub as commands and uploads, so the browser
    /// hub carries both reads and writes.
    /// </summary>
    public const string WriteGrblSettings = "WriteGrblSettings";

    // Largest upload a browser may push (20 MiB).
    public const long MaxUploadBytes = 20L * 1024 * 1024;

    // hub client method the server calls with the desktop's connection state
    public const string DesktopStatus = "Desktop";
}

/// <summary>
/// Status colour tones, from Muted through Red; renaming or reordering members changes what any
/// stored or sent tone means.
/// </summary>
public enum Tone { Muted, Grey, Green, Blue, Orange, Red }
