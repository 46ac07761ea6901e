/*
 * Turns one part's HTML into an EcfrPartDocument with one section entry per section or appendix
 * div, in document order. Part fields come from the request and response, with the first h1 text
 * as the part name; each section gets its heading, enclosing subpart, paragraph text, citations,
 * source anchor and a SHA-256 hash of its own markup. All extracted text passes through Clean,
 * which decodes entities and collapses whitespace.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using HtmlAgilityPack;

namespace NorraTia.Application.Services.RuleSources;

/// <summary>
/// Parses the eCFR enhanced renderer's HTML of one part: the part heading (h1), its subparts
/// (div.subpart with an h2), and each section (div.section: heading h4, paragraphs, and
/// p.citation lines as citations). Sections marked [Reserved] are kept and flagged; appendices
/// (div.appendix) are flagged as such.
/// </summary>
public sealed class EcfrPartParser : IEcfrPartParser
{
    public EcfrPartDocument Parse(EcfrPartRawResponse response, EcfrPartRequest request)
    {
        var html = new HtmlDocument();
        html.LoadHtml(response.Content);
        var root = html.DocumentNode;
        var partName = Clean(root.SelectSingleNode("//h1")?.InnerText);

        var document = new EcfrPartDocument
        {
            DocumentKey = request.DocumentKey,
            Title = $"{request.TitleNumber} CFR Part {request.PartNumber.Trim()}" + (partName is null ? "" : $" — {partName}"),
            TitleNumber = request.TitleNumber,
            PartNumber = request.PartNumber.Trim(),
            PartName = partName,
            EffectiveDate = request.EffectiveDate,
            SourceUrl = response.SourceUrl,
            ApiEndpoint = response.ApiEndpoint,
            RawMetadataJson = response.RawResponseMetadataJson,
            ContentHash = response.ContentHash ?? Hash(response.Content),
        };

        // Padding the class with spaces matches whole class words: "section active" matches,
        // "subsection" does not.
        var nodes = root.SelectNodes("//div[contains(concat(' ', @class, ' '), ' section ') or contains(concat(' ', @class, ' '), ' appendix ')]");
        var order = 0;
        // SelectNodes gives null when nothing matches, so a page without sections yields a
        // document with no sections rather than an error.
        foreach (var node in nodes ?? Enumerable.Empty<HtmlNode>())
        {
            var isAppendix = node.GetAttributeValue("class", "").Split(' ').Contains("appendix");
            // Takes the first direct h4, h3 or h2 child in document order; with none, the heading
            // is empty.
            var heading = Clean(node.SelectSingleNode("./h4|./h3|./h2")?.InnerText) ?? string.Empty;
            // The nearest enclosing div whose class holds the word "subpart"; null for sections
            // outside any subpart.
            var subpart = node.Ancestors("div").FirstOrDefault(a => a.GetAttributeValue("class", "").Split(' ').Contains("subpart"));
            var citations = node.SelectNodes(".//p[contains(@class, 'citation')]")?.ToList() ?? new List<HtmlNode>();
            // Citation paragraphs are removed so their text is not repeated in FullText, and
            // paragraphs that clean to nothing are dropped.
            var paragraphs = node.SelectNodes(".//p")?.Except(citations).Select(p => Clean(p.InnerText)).Where(t => t != null) ?? Enumerable.Empty<string?>();
            var fullText = string.Join("\n", paragraphs);
            var number = node.GetAttributeValue("id", string.Empty);

            document.Sections.Add(new EcfrPartSection
            {
                SectionKey = $"{request.DocumentKey}:{(number.Length > 0 ? number : "s" + order)}",
                SectionNumber = number,
                Heading = heading,
                SubpartKey = subpart?.GetAttributeValue("id", null),
                SubpartHeading = Clean(subpart?.SelectSingleNode("./h2|./h3")?.InnerText),
                SortOrder = order++,
                SourceUrl = number.Length > 0 ? $"{response.SourceUrl}#{number}" : response.SourceUrl,
                EffectiveDate = request.EffectiveDate,
                HtmlContent = node.OuterHtml,
                FullText = fullText,
                IsReserved = heading.Contains("[Reserved]", StringComparison.OrdinalIgnoreCase),
                IsAppendix = isAppendix,
                ContentHash = Hash(node.OuterHtml),
                RawMetadataJson = JsonSerializer.Serialize(new { id = number, heading }),
                Citations = citations.Select((c, i) => new EcfrPartCitation
                {
                    CitationType = "Unknown",
                    CitationText = Clean(c.InnerText) ?? string.Empty,
                    TargetUrl = c.SelectSingleNode(".//a[@href]")?.GetAttributeValue("href", null),
                    RawMetadataJson = "{}",
                    SortOrder = i,
                }).Where(c => c.CitationText.Length > 0).ToList(),
            });
        }
        return document;
    }

    private static string? Clean(string? text)
    {
        if (text is null) return null;
        var decoded = HtmlEntity.DeEntitize(text);
        // Splitting on null splits on any whitespace: "  a \n b " becomes "a b", and
        // whitespace-only text becomes null.
        var collapsed = string.Join(' ', decoded.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return collapsed.Length == 0 ? null : collapsed;
    }

    private static string Hash(string content) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
}
