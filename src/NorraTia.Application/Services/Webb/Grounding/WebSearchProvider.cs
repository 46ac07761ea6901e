/*
 * Offers web search to the model as a callable tool rather than as gathered text. GatherAsync does
 * no searching and returns a short instruction plus the search_web tool definition. When the model
 * calls that tool, ExecuteSearchAsync sends the query to the injected research service and formats
 * the answer as markdown. Every outcome, including an empty query or a failed search, comes back
 * as a string for the model rather than as an exception.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.PrototypeResearch;

namespace NorraTia.Application.Services.Webb.Grounding;

public sealed class WebSearchProvider : IGroundingSourceProvider
{
    /// <summary>
    /// JSON tool schema with one required string property, query; this is the text
    /// ExecuteSearchAsync receives.
    /// </summary>
    private const string SearchToolDefinition = """
        {
          "name": "search_web",
          "description": "Search the web (via xAI Grok Live Search) for railroad regulations, standards, and historical references. Use for: recent CFR amendments, ICAO standards, NTSB reports, and period industry references. Returns a synthesized answer plus citations.",
          "input_schema": {
            "type": "object",
            "properties": {
              "query": {
                "type": "string",
                "description": "The search query"
              }
            },
            "required": ["query"]
          }
        }
        """;

    private readonly IGrokResearchService _grok;

    public WebSearchProvider(IGrokResearchService grok)
    {
        _grok = grok;
    }

    public string TierKey => "web_search";

    public Task<GroundingPayload> GatherAsync(GroundingContext ctx, CancellationToken ct)
    {
        var header = "Web search available via the search_web tool. Use it to find regulatory texts, industry standards, and citations as needed.";
        return Task.FromResult(new GroundingPayload(TierKey, header, [SearchToolDefinition]));
    }

    public async Task<string> ExecuteSearchAsync(string query, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(query))
            return "(search_web invoked with empty query)";

        // ConfigureAwait(false) lets the rest of the method continue without returning to the
        // caller's synchronization context.
        var result = await _grok.ResearchAsync(query, ct).ConfigureAwait(false);

        if (!result.Success)
            return $"(search_web failed: {result.ErrorMessage ?? "unknown error"})";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("## Web search result");
        sb.AppendLine($"Query: {query}");
        if (result.SourcesUsed > 0)
            sb.AppendLine($"Sources used: {result.SourcesUsed}");
        sb.AppendLine();
        // Each section is added only when present, so a result with no sources, content or
        // citations reduces to the heading and query lines.
        if (!string.IsNullOrWhiteSpace(result.Content))
            sb.AppendLine(result.Content);
        if (result.Citations.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("### Citations");
            foreach (var c in result.Citations)
                sb.AppendLine($"- {c}");
        }
        return sb.ToString();
    }
}
