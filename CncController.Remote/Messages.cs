/*
 * Positional records carrying a machine position, Grbl setting data and toolpath summaries;
 * instances compare by value.
 */
namespace CncController.Remote;

public sealed record RemotePosition( double X, double Y, double Z );

public sealed record GrblSettingValue( int Number, string Value );

public sealed record GrblSettingRow(
    int Number,
    string Value,
    string GrblText,
    string Meaning,
    bool IsInteger );

/// <summary>
/// Record equality compares the Settings array by reference, so replies holding equal rows in
/// separate arrays are unequal.
/// </summary>
public sealed record GrblSettingsReply(
    bool Done,
    string Text,
    GrblSettingRow[] Settings );

public sealed record ArtCamToolpathInfo(
    int Number,
    string Tool,
    int Contours,
    int Passes,
    int Feed );
