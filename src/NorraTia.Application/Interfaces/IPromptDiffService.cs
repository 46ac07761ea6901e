/*
 * Declares prompt text comparison: plain and JSON diffs, a decimal similarity score, and changed
 * lines with context.
 */
namespace NorraTia.Application.Interfaces
{
    public interface IPromptDiffService
    {
        string GenerateDiff(string oldText, string newText);
        string GenerateJsonDiff(string oldText, string newText);
        decimal CalculateSimilarity(string text1, string text2);
        /// <summary>
        /// By default three unchanged lines of context are included around each change.
        /// </summary>
        List<DiffLine> GetChangedLines(string oldText, string newText, int contextLines = 3);
    }
}
