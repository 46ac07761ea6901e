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

/// <summary>
/// A newspaper page, map or photo found in the Library of Congress collections.
/// </summary>
public class LOCItem
{
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Date { get; set; }
    public string ItemType { get; set; } = "";
    public string? Description { get; set; }
    public string? OcrText { get; set; }
    public string? ImageUrl { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new();
}

/// <summary>
/// Railroad subject terms from the Library of Congress linked data service.
/// </summary>
public class LOCLinkedDataResult
{
    public bool Success { get; set; } = true;
    public string? ErrorMessage { get; set; }
    public List<string> PreferredTerms { get; set; } = [];
    public List<string> VariantTerms { get; set; } = [];
    public List<string> NarrowerTerms { get; set; } = [];
    public List<string> BroaderTerms { get; set; } = [];
}
