/*
 * Groups what was gathered about the game: running Java processes, executables in the game
 * directory, and two separate lists of mod files. ModFile holds one such file's size, timestamps,
 * optional SHA-1 and detection labels.
 */
namespace Valritor.SSTool.Contracts.Artifacts;

public sealed class MinecraftInfo
{
    public List<JavaProcessInfo> Processes { get; set; } = new();
    public List<string>          GameDirExecutables { get; set; } = new();
    public List<ModFile>         Mods { get; set; } = new();
    public List<ModFile>         WeaveMods { get; set; } = new();
}

public sealed class ModFile
{
    public string Path { get; set; } = "";
    public long   Size { get; set; }
    public DateTime CreatedUtc  { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public string? Sha1   { get; set; }
    public List<string> Detections { get; set; } = new();
}
