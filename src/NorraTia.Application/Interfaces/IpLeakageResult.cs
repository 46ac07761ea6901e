/*
 * Immutable positional record reporting the closest matched source and its similarity.
 */
namespace NorraTia.Application.Interfaces;

public sealed record IpLeakageResult(
    bool HasMatch,
    double HighestSimilarity,
    string MatchedSourceName,
    string MatchedSnippet);
