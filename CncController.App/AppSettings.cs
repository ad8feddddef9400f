/*
 * Holds every remembered setting as one flat JSON object, along with the language helpers and the
 * window record it stores. Load always returns an instance tagged with its path, falling back to
 * defaults on a read or parse failure, and Save writes that instance back to the same path. The
 * limits and compressor views are rebuilt from stored fields on every access and are never
 * serialized, so only the plain properties persist.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GrblCore;

namespace CncController.App;

/// <summary>
/// The window's position and state, so the program reopens where it was.
/// </summary>
public sealed record WindowPlacement(
    int X,
    int Y,
    int Width,
    int Height,
    bool Maximized);

/// <summary>The two interface languages the program ships.</summary>
public static class Languages
{
    /// <summary>The file-name tag: bs.json, en.json.</summary>
    public static string Code(this Language language) => language switch
    {
        Language.English => "en",
        _ => "bs",
    };

    /// <summary>Null when the code names a language the program does not ship.</summary>
    public static Language? FromCode(string? code) => code switch
    {
        "bs" => Language.Bosnian,
        "en" => Language.English,
        _ => null,
    };

    /// <summary>
    /// Bosnian on a machine whose culture is from the Western Balkans,
    /// English anywhere else.
    /// </summary>
    public static Language FromCulture(System.Globalization.CultureInfo culture)
        => culture.TwoLetterISOLanguageName is "bs" or "hr" or "sr" or "cnr"
            ? Language.Bosnian
            : Language.English;
}

/// <summary>
/// Everything the program remembers between runs: window position, language,
/// last folder opened, jog step, and the per-toolpath feed rates.
/// </summary>
public sealed class AppSettings
{
    public const string DefaultUpdateUrl = "https://updates.example/cnc/releases";

    /// <summary>
    /// Stored as the enum name, not its number, so a saved choice survives any renumbering of the
    /// enum.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<Language>))]
    public Language Language { get; set; }

    public string? LastFolder { get; set; }

    public WindowPlacement? Window { get; set; }

    /// <summary>The machine limits, as last read from Grbl's settings (or the defaults).</summary>
    [JsonIgnore]
    public MachineLimits Limits => new(
        SeekRate, DefaultFeed, Acceleration, JunctionDeviation);

    // Defaults rather than zero, so a settings file written before these
    // existed still opens with rates the machine can actually be run at.
    public double SeekRate { get; set; } = 500;
    public double DefaultFeed { get; set; } = 250;
    public double Acceleration { get; set; } = 20;
    public double JunctionDeviation { get; set; } = 0.05;

    public bool AutoResume { get; set; }

    /// <summary>Laser S value for the engraving test.</summary>
    public int LaserPower { get; set; } = 1000;

    /// <summary>
    /// Whether the program schedules the air compressor by itself.
    /// </summary>
    public bool CompressorPause { get; set; }

    /// <summary>The schedule's anchor.</summary>
    public DateTime? CompressorKnownStart { get; set; }

    /// <summary>
    /// The period is kept in plain minutes because the schedule object itself is ignored by JSON.
    /// </summary>
    public double CompressorPeriodMinutes { get; set; } = CompressorSchedule.DefaultPeriod.TotalMinutes;

    /// <summary>Null until a start is known and the period is positive.</summary>
    [JsonIgnore]
    public CompressorSchedule? Compressors
    {
        // For example, a known start with 0 or -5 minutes yields null, so a stored anchor can
        // still mean no schedule.
        get => CompressorKnownStart is { } start && CompressorPeriodMinutes > 0
            ? new CompressorSchedule(start, TimeSpan.FromMinutes(CompressorPeriodMinutes))
            : null;

        set
        {
            // Assigning null clears the anchor but keeps the last period, so a later anchor reuses
            // it.
            CompressorKnownStart = value?.KnownStart;
            if (value is not null) CompressorPeriodMinutes = value.Period.TotalMinutes;
        }
    }

    public bool RemoteEnabled { get; set; }

    public string? RemoteUrl { get; set; }

    public string? RemoteKey { get; set; }

    public bool LanEnabled { get; set; }

    public string? LanCode { get; set; }

    public int LanPort { get; set; } = LanServer.DefaultPort;

    public int AcceptedTerms { get; set; }

    public string UpdateUrl { get; set; } = DefaultUpdateUrl;

    public bool CheckForUpdates { get; set; } = true;

    public int FirstToolpathFeed { get; set; } = 400;

    public int OtherToolpathsFeed { get; set; } = 80;

    public double JogStep { get; set; } = 1;

    /// <summary>Where this instance was loaded from; null when it was never loaded.</summary>
    [JsonIgnore]
    public string? FilePath { get; private set; }

    /// <summary>
    /// Reads the settings file. A missing, unreadable or torn file gives the
    /// defaults, with the language taken from the user's culture.
    /// </summary>
    public static AppSettings Load(string path)
    {
        AppSettings settings;
        try
        {
            // Properties absent from the file keep their initializer defaults. A file holding just
            // null also gets a fresh instance, but its language is the enum default, not the
            // culture's.
            settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only IO, access and JSON failures reach here, and other exceptions propagate. The
            // damaged file is left in place, so the next Save overwrites it with these defaults.
            settings = new AppSettings
            {
                Language = Languages.FromCulture(System.Globalization.CultureInfo.CurrentUICulture),
            };
        }

        // Set on both paths, so every loaded instance can save, even when the file did not exist
        // yet.
        settings.FilePath = path;
        return settings;
    }

    public void Save()
    {
        // An instance built with new rather than Load has no path, so saving it does nothing.
        if (FilePath is null) return;

        // Creates the profile folder on the first save, and does nothing when it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
