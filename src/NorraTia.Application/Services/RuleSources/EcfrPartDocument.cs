/*
 * Mutable carriers for one eCFR part: a document holds ordered sections, and each section holds
 * ordered citations. Each property is a plain auto-property, so nothing is checked or computed
 * here.
 */
namespace NorraTia.Application.Services.RuleSources;

/// <summary>
/// The defaults for Jurisdiction, Publisher and TitleName apply unless a caller overwrites them.
/// The document-level ContentHash is nullable, while the section-level hash defaults to an empty
/// string.
/// </summary>
public sealed class EcfrPartDocument
{
    public string DocumentKey { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Jurisdiction { get; set; } = "US";
    public string Publisher { get; set; } = "Electronic Code of Federal Regulations";
    public string TitleName { get; set; } = "Transportation";
    public int TitleNumber { get; set; }
    public string PartNumber { get; set; } = string.Empty;
    public string? PartName { get; set; }
    public DateOnly EffectiveDate { get; set; }
    public string SourceUrl { get; set; } = string.Empty;
    public string ApiEndpoint { get; set; } = string.Empty;
    public string RawMetadataJson { get; set; } = string.Empty;
    public string? ContentHash { get; set; }
    /// <summary>
    /// Sections starts as an empty list, so callers can add to it without a null check unless it is
    /// replaced with null.
    /// </summary>
    public List<EcfrPartSection> Sections { get; set; } = new();
}

public sealed class EcfrPartSection
{
    public string SectionKey { get; set; } = string.Empty;
    public string SectionNumber { get; set; } = string.Empty;
    public string Heading { get; set; } = string.Empty;
    public string? SubpartKey { get; set; }
    public string? SubpartHeading { get; set; }
    /// <summary>
    /// Order comes from SortOrder, not from the list position. Code that reorders the list should
    /// keep these values consistent.
    /// </summary>
    public int SortOrder { get; set; }
    public string? SourceUrl { get; set; }
    public DateOnly EffectiveDate { get; set; }
    public string? HtmlContent { get; set; }
    public string FullText { get; set; } = string.Empty;
    /// <summary>
    /// These flags sit alongside FullText and do not clear it. Readers must check them to tell
    /// reserved or appendix sections apart.
    /// </summary>
    public bool IsReserved { get; set; }
    public bool IsAppendix { get; set; }
    public string ContentHash { get; set; } = string.Empty;
    public string RawMetadataJson { get; set; } = string.Empty;
    public List<EcfrPartCitation> Citations { get; set; } = new();
}

/// <summary>
/// Citations carry their own SortOrder and raw metadata, so each one can be stored independently of
/// its section.
/// </summary>
public sealed class EcfrPartCitation
{
    public string CitationType { get; set; } = string.Empty;
    public string CitationText { get; set; } = string.Empty;
    public string? TargetUrl { get; set; }
    public string RawMetadataJson { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}
