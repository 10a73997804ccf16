namespace Valritor.Analyzer.Core;

/// <summary>Un modulo di scansione: raccoglie una parte del pacchetto nel contesto condiviso.</summary>
public interface IScanModule
{
    /// <summary>Nome della fase, mostrato nell'avanzamento e usato come prefisso degli errori.</summary>
    string Name { get; }

    void Collect(ScanContext ctx);
}
