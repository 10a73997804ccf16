namespace Valritor.SSTool.Contracts.Artifacts;

/// <summary>
/// Local accounts tied to this machine: game profiles and Discord accounts.
/// </summary>
public sealed class AccountsInfo
{
    /// <summary>
    /// Each list may hold the same name more than once; nothing here removes duplicates.
    /// </summary>
    public List<GameAccount>     Minecraft { get; set; } = new();
    public List<DiscordAccount>  Discord   { get; set; } = new();
}

public sealed class GameAccount
{
    public string  Name { get; set; } = "";
    /// <summary>
    /// Null when the source file gave only a name.
    /// </summary>
    public string? Uuid { get; set; }
    /// <summary>
    /// Several sources may name one profile, so this is a list.
    /// </summary>
    public List<string> Sources { get; set; } = new();   // which file(s) it came from
    public DateTime? LastSeenUtc { get; set; }
}

public sealed class DiscordAccount
{
    /// <summary>
    /// Kept as a string; it stays empty until a collector sets it.
    /// </summary>
    public string  Id           { get; set; } = "";
    public string? Username     { get; set; }
    public List<string> Sources { get; set; } = new();
}
