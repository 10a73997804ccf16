/*
 * Rule sets implement one method that evaluates a shared analysis context.
 */
namespace Valritor.SSTool.Engine.Rules;

public interface IRuleSet
{
    void Evaluate(AnalysisContext ctx);
}
