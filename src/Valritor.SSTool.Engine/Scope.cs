namespace Valritor.SSTool.Engine;

/// <summary>
/// Dove cade il momento di un indizio rispetto alla partita attuale.
/// </summary>
public enum Scope
{
    /// <summary>
    /// Default value, shown as "orario sconosciuto" in the report.
    /// </summary>
    Unknown,
    InInstance,    // dopo l'avvio di Minecraft attuale
    BootInstance,  // dopo l'avvio del PC ma prima di Minecraft
    BeforeBoot,    // prima dell'avvio del PC
    System,        // configurazione, non un momento
}
