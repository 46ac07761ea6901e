namespace NorraTia.Application.DTOs;

/// <summary>
/// Google search results with AI learning statistics.
/// </summary>
public class GoogleSearchResultsDto
{
    /// <summary>
    /// The search query that was executed.
    /// </summary>
    public string SearchQuery { get; set; } = string.Empty;

    /// <summary>
    /// Total number of results available.
    /// </summary>
    public long TotalResults { get; set; }

    /// <summary>
    /// Search execution time.
    /// </summary>
    public TimeSpan SearchTime { get; set; }

    /// <summary>
    /// Number of results returned in this response.
    /// </summary>
    public int ResultsReturned { get; set; }

    /// <summary>
    /// Number of new products learned from these results.
    /// </summary>
    public int NewProductsLearned { get; set; }

    /// <summary>
    /// Number of existing products updated with new data.
    /// </summary>
    public int ExistingProductsUpdated { get; set; }

    /// <summary>
    /// List of search results.
    /// </summary>
    public List<GoogleSearchResultDto> Results { get; set; } = new();
}

/// <summary>
/// One search hit: its title, link and snippet.
/// </summary>
public class GoogleSearchResultDto
{
    public string Title { get; set; } = string.Empty;
    public string Link { get; set; } = string.Empty;
    public string? Snippet { get; set; }
}
