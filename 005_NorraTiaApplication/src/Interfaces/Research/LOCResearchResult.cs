namespace NorraTia.Application.Interfaces.Research;

/// <summary>
/// Result from Library of Congress book search.
/// </summary>
public class LOCResearchResult
{
    /// <summary>
    /// Whether the search succeeded.
    /// </summary>
    public bool Success { get; set; } = true;

    /// <summary>
    /// Error message if search failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// The search query used.
    /// </summary>
    public string Query { get; set; } = "";

    /// <summary>
    /// Source of the search (e.g., "LibraryOfCongress").
    /// </summary>
    public string Source { get; set; } = "";

    /// <summary>
    /// Total number of results available.
    /// </summary>
    public int TotalResults { get; set; }

    /// <summary>
    /// Books/documents found.
    /// </summary>
    public List<LOCItem> Items { get; set; } = [];
}
