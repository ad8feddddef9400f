/*
 * Defines the remote-control vocabulary: string constants name each command, one record carries
 * the optional parameters of any command, and small records carry replies, resume previews and
 * uploaded files. A command's Name holds one of the constants, and the fields it sets depend on
 * which command it is.
 */
namespace CncController.Remote;

/// <summary>
/// Remote command names.
/// </summary>
public static class RemoteCommands
{
    public const string Pause = "Pause";
    public const string Resume = "Resume";
    public const string Stop = "Stop";
    public const string Reset = "Reset";
    public const string Start = "Start";
    public const string Frame = "Frame";
    public const string ResumeFrom = "ResumeFrom";
    public const string Jog = "Jog";
    public const string Laser = "Laser";
    public const string Unlock = "Unlock";
    public const string SetZero = "SetZero";
    public const string RestorePosition = "RestorePosition";
    public const string GoToZero = "GoToZero";
    public const string AutoResume = "AutoResume";
    public const string CompressorPause = "CompressorPause";
    public const string Answer = "Answer";
    public const string Send = "Send";
    public const string Connect = "Connect";
    public const string Disconnect = "Disconnect";
    public const string Compressors = "Compressors";
    public const string Convert = "Convert";
    public const string CloseFile = "CloseFile";
    public const string Baud = "Baud";
    public const string LaserPower = "LaserPower";
    public const string Language = "Language";

    /// <summary>
    /// Holds each of the 25 constants exactly once, in declaration order, so a new command must be
    /// added both as a constant and here to appear in this list.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Pause, Resume, Stop, Reset, Start, Frame, ResumeFrom, Jog, Laser, Unlock, SetZero,
        RestorePosition, GoToZero, AutoResume, CompressorPause, Answer, Send, Connect,
        Disconnect, Compressors, Convert, CloseFile, Baud, LaserPower, Language
    ];
}

/// <summary>
/// Parameters for one remote command. Fields are optional so the same shape can carry every command.
/// </summary>
public sealed record RemoteCommand
{
    /// <summary>
    /// Defaults to an empty string rather than null, and that default equals none of the command
    /// constants.
    /// </summary>
    public string Name { get; init; } = "";
    public string? Axis { get; init; }
    public double? Distance { get; init; }
    public int? Line { get; init; }
    public bool? Value { get; init; }
    public int? Id { get; init; }
    public string? Text { get; init; }
    public double? Number { get; init; }
    /// <summary>
    /// Record equality compares this array by reference, so two commands whose feeds have equal
    /// contents but sit in separate arrays are not equal.
    /// </summary>
    public int[]? Feeds { get; init; }
}

public sealed record CommandReply(bool Done, string? Text = null);

public sealed record ResumePreview(int Line, int MaxLine, string StoppedText, int StartIndex, string Text);

public sealed record UploadedFile(string Name, byte[] Content);

/// <summary>
/// Text, FileName and Toolpaths default to null, so a reply built with only Done leaves them all
/// unset.
/// </summary>
public sealed record UploadReply(bool Done, string? Text = null, string? FileName = null, ArtCamToolpathInfo[]? Toolpaths = null);
