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
