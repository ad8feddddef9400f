/*
 * Builds every per-user path once, when the class is first used, under the roaming
 * application-data folder. Settings, position, logs and uploads therefore sit side by side, and
 * the install folder is never written to.
 */
using System.IO;

namespace CncController.App;

/// <summary>
/// Every folder the program owns, in one place.
///
/// The installer runs as an administrator but the program runs as an
/// ordinary user, so the installed files must never be written — the settings
/// file lives in the user's own profile instead.
/// </summary>
public static class AppData
{
    /// <summary>Per-user root: %APPDATA%\CncController. No elevation needed.</summary>
    public static readonly string Folder = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "CncController");

    public static readonly string SettingsFile = Path.Combine(Folder, "settings.json");

    /// <summary>Last machine position, restored on startup.</summary>
    public static readonly string PositionFile = Path.Combine(Folder, "position.json");

    /// <summary>
    /// Only path strings are built here and nothing in this class creates the folders, so anything
    /// that writes must create them first, as the settings save does.
    /// </summary>
    public static readonly string LogFolder = Path.Combine(Folder, "logs");

    public static readonly string UploadFolder = Path.Combine(Folder, "web");
}
