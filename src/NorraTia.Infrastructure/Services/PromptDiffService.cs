/*
 * Compares two prompt texts line by line and character by character. GenerateDiff and
 * GetChangedLines both split each text into lines, compute a longest common subsequence (LCS) of
 * lines, then walk both line arrays alongside it. At each step, lines that do not match the next
 * LCS entry are emitted as removals first, then additions, then the shared line. GenerateJsonDiff
 * reuses GetChangedLines with zero context, while CalculateSimilarity works on characters through
 * Levenshtein edit distance.
 */
using System.Text;
using System.Text.Json;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for generating and analyzing text differences between versions
/// </summary>
public class PromptDiffService : IPromptDiffService
{
    /// <summary>
    /// Generate unified diff format (–/+ syntax)
    /// </summary>
    public string GenerateDiff(string oldText, string newText)
    {
        // Null becomes an empty string, which splits into one empty line, so an empty text is
        // compared as a single blank line.
        var oldLines = SplitIntoLines(oldText ?? string.Empty);
        var newLines = SplitIntoLines(newText ?? string.Empty);

        var diff = new StringBuilder();
        diff.AppendLine("--- Old Version");
        diff.AppendLine("+++ New Version");

        // Simple line-by-line diff algorithm
        var lcs = LongestCommonSubsequence(oldLines, newLines);

        // The three cursors advance together. Because the LCS is a subsequence of both arrays, the
        // inner loops always stop at the next shared line, or run to the end once the LCS is used
        // up.
        int oldIndex = 0, newIndex = 0, lcsIndex = 0;

        while (oldIndex < oldLines.Length || newIndex < newLines.Length)
        {
            // Lines removed from old
            while (oldIndex < oldLines.Length &&
                   (lcsIndex >= lcs.Count || oldLines[oldIndex] != lcs[lcsIndex]))
            {
                // Example: old "a\nb" and new "a\nc" give LCS ["a"], so the output after the
                // headers is "  a", "- b", "+ c".
                diff.AppendLine($"- {oldLines[oldIndex]}");
                oldIndex++;
            }

            // Lines added to new
            while (newIndex < newLines.Length &&
                   (lcsIndex >= lcs.Count || newLines[newIndex] != lcs[lcsIndex]))
            {
                diff.AppendLine($"+ {newLines[newIndex]}");
                newIndex++;
            }

            // Common lines
            if (lcsIndex < lcs.Count)
            {
                // The current old and new lines both equal this LCS entry, so all three cursors
                // step past it at once.
                diff.AppendLine($"  {lcs[lcsIndex]}");
                oldIndex++;
                newIndex++;
                lcsIndex++;
            }
        }

        return diff.ToString();
    }

    /// <summary>
    /// Generate structured JSON diff
    /// </summary>
    public string GenerateJsonDiff(string oldText, string newText)
    {
        // Zero context keeps only Added and Removed entries; their LineNumber is a position in the
        // merged diff sequence, not in either input.
        var changedLines = GetChangedLines(oldText, newText, contextLines: 0);

        return JsonSerializer.Serialize(new
        {
            OldLength = (oldText ?? string.Empty).Length,
            NewLength = (newText ?? string.Empty).Length,
            Changes = changedLines.Select(line => new
            {
                Type = line.Type.ToString(),
                LineNumber = line.LineNumber,
                Content = line.Content
            }).ToList()
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Calculate similarity percentage (0-100) using Levenshtein distance
    /// </summary>
    public decimal CalculateSimilarity(string text1, string text2)
    {
        // Two null or empty inputs count as identical, and exactly one empty input counts as fully
        // different, which also keeps maxLength from being zero below.
        if (string.IsNullOrEmpty(text1) && string.IsNullOrEmpty(text2))
            return 100.0m;

        if (string.IsNullOrEmpty(text1) || string.IsNullOrEmpty(text2))
            return 0.0m;

        // Levenshtein distance
        var distance = LevenshteinDistance(text1, text2);
        // Example: "kitten" and "sitting" have distance 3 and maxLength 7, giving (1 - 3/7) * 100,
        // which rounds to 57.14.
        var maxLength = Math.Max(text1.Length, text2.Length);

        // Formula: (1 - (distance / maxLength)) * 100
        var similarity = (1.0m - ((decimal)distance / maxLength)) * 100.0m;

        // The distance never exceeds the longer length, so the result stays within 0 to 100 and is
        // rounded to two decimals.
        return Math.Max(0, Math.Min(100, Math.Round(similarity, 2)));
    }

    /// <summary>
    /// Get changed lines with context
    /// </summary>
    public List<DiffLine> GetChangedLines(string oldText, string newText, int contextLines = 3)
    {
        var oldLines = SplitIntoLines(oldText ?? string.Empty);
        var newLines = SplitIntoLines(newText ?? string.Empty);

        var allLines = new List<DiffLine>();
        var lcs = LongestCommonSubsequence(oldLines, newLines);

        int oldIndex = 0, newIndex = 0, lcsIndex = 0;
        // lineNumber counts every emitted removed, added and unchanged entry, so it runs from 1 to
        // allLines.Count and context ranges can be applied to it directly.
        int lineNumber = 1;

        // First pass: identify all changed lines
        var changedIndices = new List<(int Start, int End)>();
        // Holds the merged line number where the current run of changes began, or -1 while no run
        // is open.
        int changeStart = -1;

        while (oldIndex < oldLines.Length || newIndex < newLines.Length)
        {
            var hasChanges = false;

            // Removed lines
            while (oldIndex < oldLines.Length &&
                   (lcsIndex >= lcs.Count || oldLines[oldIndex] != lcs[lcsIndex]))
            {
                if (changeStart == -1) changeStart = lineNumber;
                allLines.Add(new DiffLine
                {
                    Type = DiffLineType.Removed,
                    LineNumber = lineNumber,
                    Content = oldLines[oldIndex]
                });
                oldIndex++;
                lineNumber++;
                hasChanges = true;
            }

            // Added lines
            while (newIndex < newLines.Length &&
                   (lcsIndex >= lcs.Count || newLines[newIndex] != lcs[lcsIndex]))
            {
                if (changeStart == -1) changeStart = lineNumber;
                allLines.Add(new DiffLine
                {
                    Type = DiffLineType.Added,
                    LineNumber = lineNumber,
                    Content = newLines[newIndex]
                });
                newIndex++;
                lineNumber++;
                hasChanges = true;
            }

            // Common lines
            if (lcsIndex < lcs.Count)
            {
                // A run of changes is closed at the first common line that follows it; its end is
                // the last changed entry, one before this line.
                if (changeStart != -1 && hasChanges)
                {
                    changedIndices.Add((changeStart, lineNumber - 1));
                    changeStart = -1;
                }

                allLines.Add(new DiffLine
                {
                    Type = DiffLineType.Unchanged,
                    LineNumber = lineNumber,
                    Content = lcs[lcsIndex]
                });

                oldIndex++;
                newIndex++;
                lcsIndex++;
                lineNumber++;
            }
        }

        // Add final change
        if (changeStart != -1)
        {
            // A run that reaches the end of both texts has no following common line, so it is
            // closed here.
            changedIndices.Add((changeStart, lineNumber - 1));
        }

        // If no context lines requested, return only changed lines
        if (contextLines == 0)
        {
            return allLines.Where(line => line.Type != DiffLineType.Unchanged).ToList();
        }

        // Add context lines around changes
        var linesToInclude = new HashSet<int>();
        foreach (var (start, end) in changedIndices)
        {
            // Example: a change spanning entries 5 to 6 with three context lines includes entries
            // 2 to 9, clipped to 1 and allLines.Count. Overlapping ranges merge through the set.
            var contextStart = Math.Max(1, start - contextLines);
            var contextEnd = Math.Min(allLines.Count, end + contextLines);

            for (int i = contextStart; i <= contextEnd; i++)
            {
                linesToInclude.Add(i);
            }
        }

        // Filtering allLines keeps the merged order, so the context and changed lines come out in
        // sequence.
        return allLines.Where(line => linesToInclude.Contains(line.LineNumber)).ToList();
    }

    private static string[] SplitIntoLines(string text)
    {
        // "\r\n" is listed first so a Windows line break splits once instead of leaving an empty
        // line between "\r" and "\n".
        return text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
    }

    /// <summary>
    /// Longest Common Subsequence using dynamic programming
    /// </summary>
    private static List<string> LongestCommonSubsequence(string[] arr1, string[] arr2)
    {
        var m = arr1.Length;
        var n = arr2.Length;
        // dp[i, j] holds the LCS length of the first i lines of arr1 and the first j lines of
        // arr2, with row and column 0 standing for empty prefixes.
        var dp = new int[m + 1, n + 1];

        // Build DP table
        for (int i = 1; i <= m; i++)
        {
            for (int j = 1; j <= n; j++)
            {
                if (arr1[i - 1] == arr2[j - 1])
                {
                    dp[i, j] = dp[i - 1, j - 1] + 1;
                }
                else
                {
                    // On a mismatch, the best result drops the last line of one side or the other.
                    dp[i, j] = Math.Max(dp[i - 1, j], dp[i, j - 1]);
                }
            }
        }

        // Backtrack to find LCS
        var lcs = new List<string>();
        int x = m, y = n;
        // Backtracking from the bottom-right cell yields the LCS in reverse, so each match is
        // inserted at the front.
        while (x > 0 && y > 0)
        {
            if (arr1[x - 1] == arr2[y - 1])
            {
                lcs.Insert(0, arr1[x - 1]);
                x--;
                y--;
            }
            else if (dp[x - 1, y] > dp[x, y - 1])
            {
                x--;
            }
            else
            {
                // On a tie between the two neighbours, the walk moves left and drops a line of
                // arr2.
                y--;
            }
        }

        return lcs;
    }

    /// <summary>
    /// Calculate Levenshtein distance (minimum edits to transform source to target)
    /// </summary>
    private static int LevenshteinDistance(string source, string target)
    {
        if (string.IsNullOrEmpty(source)) return target?.Length ?? 0;
        if (string.IsNullOrEmpty(target)) return source.Length;

        var sourceLength = source.Length;
        var targetLength = target.Length;
        // distance[i, j] is the edit count from the first i characters of source to the first j
        // characters of target. Memory grows with the product of the two lengths.
        var distance = new int[sourceLength + 1, targetLength + 1];

        // Initialize first column and row
        for (int i = 0; i <= sourceLength; i++)
            distance[i, 0] = i;

        for (int j = 0; j <= targetLength; j++)
            distance[0, j] = j;

        // Compute distance
        for (int i = 1; i <= sourceLength; i++)
        {
            for (int j = 1; j <= targetLength; j++)
            {
                // Substituting a character costs nothing when both characters already match.
                int cost = (source[i - 1] == target[j - 1]) ? 0 : 1;

                distance[i, j] = Math.Min(
                    Math.Min(
                        distance[i - 1, j] + 1,      // Deletion
                        distance[i, j - 1] + 1),      // Insertion
                    distance[i - 1, j - 1] + cost);   // Substitution
            }
        }

        return distance[sourceLength, targetLength];
    }
}
