// Esempio: analizza un ScanPackage salvato in JSON (come lo carica ApiClient) e ne scrive il report HTML.
using System.Text.Json;
using Valritor.SSTool.Contracts;
using Valritor.SSTool.Engine;
using Valritor.SSTool.Engine.Reports;

if (args.Length < 1)
{
    Console.Error.WriteLine("uso: <pacchetto.json> [report.html]");
    return 1;
}

var pkg = JsonSerializer.Deserialize<ScanPackage>(File.ReadAllText(args[0]))!;
var result = new Analyzer(RulesLocator.Find()!).Analyze(pkg);
var output = args.Length > 1 ? args[1] : Path.ChangeExtension(args[0], ".html");
File.WriteAllText(output, HtmlReport.Build(pkg, result));
Console.WriteLine($"{result.Findings.Count} indizi → {output}");
return 0;
