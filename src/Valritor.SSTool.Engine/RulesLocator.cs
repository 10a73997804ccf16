namespace Valritor.SSTool.Engine;

/// <summary>Finds the rules folder: the app bundles it next to its own exe; dev runs from the repo.</summary>
public static class RulesLocator
{
    public static string? Find()
    {
        // Bundled: <app>\rules. Dev: ...\ValritorAnalyzer\rules beside the solution.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "rules", "whitelist"))) return Path.Combine(d.FullName, "rules");
        return null;
    }
}
