using System.Text;

namespace CncController.App;

/// <summary>
/// Appends the debug log to one text file a day in the given folder.
/// </summary>
public sealed class LogFile
{
    string? _folder;
    bool _failed;
    public LogFile(string folder) => _folder = folder;

    /// <summary>Appends one line. Returns the error the first time it cannot — after that,
    /// silence, since a failing disk would otherwise answer every line.</summary>
    public string? Write(DateTime time, string text)
    {
        var folder = _folder!;
        try
        {
            Directory.CreateDirectory(folder);
            // The file name comes from the caller's time, so a line time-stamped just before
            // midnight goes into that day's file, e.g. 23:59:59 on 2024-03-01 lands in
            // 2024-03-01.txt.
            File.AppendAllText(Path.Combine(folder, time.ToString("yyyy-MM-dd") + ".txt"),
                $"{time:HH:mm:ss}  {text}{Environment.NewLine}", Encoding.UTF8);
            // A successful write clears the flag, so the next failure after a recovery is reported
            // again.
            _failed = false;
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            if (_failed) return null;
            _failed = true;
            return e.Message;
        }
    }
}
