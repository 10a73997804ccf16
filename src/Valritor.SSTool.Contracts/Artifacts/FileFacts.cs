/*
 * Plain data record of facts about one file path: whether it exists, its size, hashes, signature
 * details, timestamps and origin, plus a list of detection labels.
 */
namespace Valritor.SSTool.Contracts.Artifacts;

public sealed class FileFacts
{
    public string  Path     { get; set; } = "";
    public bool    Exists   { get; set; }
    public long    Size     { get; set; }
    public string? Sha256   { get; set; }
    public string? Sha1     { get; set; }
    public bool?   Signed   { get; set; }
    public string? Signer   { get; set; }
    public DateTime? CreatedUtc  { get; set; }
    public DateTime? ModifiedUtc { get; set; }
    public string?   Imphash     { get; set; }    // import-table hash
    public string?   SignerThumbprint { get; set; }
    public string?   SignerSerial     { get; set; }
    public string?   Origin           { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can append labels without a null check.
    /// </summary>
    public List<string> Detections { get; set; } = new();
}
