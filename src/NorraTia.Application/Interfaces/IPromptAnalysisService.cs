/*
 * Declares text-only prompt measurements: token and cost estimates, a complexity score, and
 * extraction and validation of template variables.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces
{
    public interface IPromptAnalysisService
    {
        int EstimateTokens(string systemPrompt, string userPrompt);
        decimal EstimateCost(int tokens, string modelName = "gpt-4o");
        int CalculateComplexityScore(string systemPrompt, string userPrompt);
        List<string> ExtractVariables(string promptTemplate);
        (bool IsValid, List<string> MissingVariables) ValidateTemplate(string promptTemplate);
    }
}
