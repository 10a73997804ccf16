using Valritor.SSTool.Contracts.Artifacts;
using Valritor.SSTool.Engine.Scoring;
using Valritor.SSTool.Engine.Timeline;

namespace Valritor.SSTool.Engine;

/// <summary>
/// Gradi di sospetto, in ordine di peso. Non c'è un grado "clean": se non c'è nulla da segnalare
/// la lista resta vuota e basta.
/// </summary>
public enum Severity
{
    /// <summary>
    /// Order is significant: the report compares with &gt; and &gt;=, so new values must keep this
    /// rising order.
    /// </summary>
    Info,
    Warning,       // da guardare, può non essere nulla
    Suspicious,    // combinazione che lascia pensare a qualcosa
    Critical,      // determinante da solo
}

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
