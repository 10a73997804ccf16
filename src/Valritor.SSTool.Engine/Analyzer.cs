/*
 * Runs one analysis by building a shared context from the scan package and letting each rule set
 * add findings to it. It then copies file hashes and signing status onto findings that name a
 * collected file, applies the whitelist, sorts the findings and packs everything into an
 * AnalysisResult. The rule sets and the whitelist are loaded once in the constructor and reused
 * for every Analyze call.
 */
using Valritor.SSTool.Contracts;
using Valritor.SSTool.Engine.Rules;
using Valritor.SSTool.Engine.Scoring;
using Valritor.SSTool.Engine.Timeline;
using Valritor.SSTool.Engine.Whitelist;

namespace Valritor.SSTool.Engine;

public sealed class Analyzer
{
    private readonly IRuleSet[] _rules;
    private readonly Whitelist.Whitelist _whitelist;

    public Analyzer(string rulesDir)
    {
        _whitelist = Whitelist.Whitelist.LoadFolder(Path.Combine(rulesDir, "whitelist"));
        _rules =
        [
            new MinecraftRules(),
            new SystemRules(),
            new ExecutionRules(),
            new BypassRules(),
            new MacroRules(),
            new DeletedRules(),
            new AccountRules(),
            new SignatureRules(CheatHashes.Load(rulesDir)),
        ];
    }

    public AnalysisResult Analyze(ScanPackage pkg, IReadOnlySet<string>? knownMods = null)
    {
        var ctx = new AnalysisContext(pkg, knownMods);
        // Rules run in array order and all append to the same ctx.Findings list.
        foreach (var rule in _rules) rule.Evaluate(ctx);

        // Stamp file identity onto findings so the whitelist can match by hash too.
        foreach (var f in ctx.Findings.Where(f => f.Path != null))
        {
            // The path lookup ignores case. A finding whose path was not collected keeps null
            // hashes, so only a path entry can whitelist it.
            var fact = ctx.File(f.Path);
            if (fact == null) continue;
            f.Sha256 = fact.Sha256;
            f.Sha1 = fact.Sha1;
            f.Signed = fact.Signed;
        }

        // This must come after the stamping above, because hash entries compare against f.Sha256
        // and f.Sha1.
        _whitelist.Apply(ctx.Findings);

        // Non-whitelisted findings come first, since false sorts before true. Then come the
        // highest severities, then in-instance, boot and other scopes in that order, then the
        // earliest time, with null times sorted first.
        var ordered = ctx.Findings
            .OrderBy(f => f.Whitelisted).ThenByDescending(f => f.Severity)
            .ThenBy(f => f.Scope switch { Scope.InInstance => 0, Scope.BootInstance => 1, _ => 2 })
            .ThenBy(f => f.TimeUtc)
            .ToList();

        return new AnalysisResult
        {
            Pin = pkg.Pin,
            Summary = Summary.From(ordered),
            Findings = ordered,
            Timeline = TimelineBuilder.Build(ctx),
            CollectorErrors = pkg.Errors,
            ManualChecks = ManualChecks.From(ordered),
            Accounts = pkg.Accounts,
            KnownMods = ctx.KnownMods.ToList(),
            ActiveAccount = AccountRules.ActiveAccount(pkg),
        };
    }
}
