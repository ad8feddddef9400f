using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GrblCore;

namespace CncController.App;

/// <summary>
/// Where the machine was when the program last ran, so that it can be put back
/// on the plank after a power cut or a closed window without having to guess.
/// It holds the work position and the machine's own position (Grbl's
/// <c>MPos</c>), as well as the job that was running.
/// </summary>
public sealed class PositionMemory
{
    /// <summary>Where the tool's tip was, in the frame the program speaks.</summary>
    public Position? WorkPosition { get; set; }

    /// <summary>Where the machine's own axes were.</summary>
    public Position? MachinePosition { get; set; }

    /// <summary>
    /// Local time of the last Update that changed a position.
    /// </summary>
    public DateTime? SavedAt { get; set; }

    /// <summary>The program that was running.</summary>
    public string? JobFile { get; set; }

    /// <summary>The last line of it that was sent and answered.</summary>
    public int? JobLine { get; set; }

    /// <summary>The position at that line.</summary>
    public Position? JobPosition { get; set; }

    /// <summary>Where this one is kept.</summary>
    [JsonIgnore] public string? FilePath { get; private set; }

    public static PositionMemory Load(string path)
    {
        PositionMemory memory;
        try
        {
            // A file holding JSON null gives a fresh memory, as does a missing, unreadable or
            // malformed one; other exceptions still propagate.
            memory = JsonSerializer.Deserialize<PositionMemory>(File.ReadAllText(path)) ?? new PositionMemory();
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            memory = new PositionMemory();
        }
        // Set after deserialising because the property is ignored by JSON and would otherwise stay
        // null, which makes Save do nothing.
        memory.FilePath = path;
        return memory;
    }

    /// <summary>
    /// Remembers where the tool and the machine's own axes are now and saves
    /// the file. False, and nothing saved, when that was already what was
    /// remembered.
    /// </summary>
    public bool Update(Position work, Position machine)
    {
        // Both positions must already be known and match for the write to be skipped; a first call
        // always saves.
        if (WorkPosition is { } rememberedWork && MachinePosition is { } rememberedMachine &&
            PositionRecovery.Same(rememberedWork, work) && PositionRecovery.Same(rememberedMachine, machine))
            return false;
        WorkPosition = work;
        MachinePosition = machine;
        SavedAt = DateTime.Now;
        Save();
        return true;
    }

    public void Save()
    {
        if (FilePath is null) return;
        // The null-forgiving operator relies on a rooted path; a bare file name gives an empty
        // directory name.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Written to a side file and moved over the real one, so a power cut mid-write leaves the
        // old file whole rather than a truncated one.
        string temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, FilePath, true);
    }
}
