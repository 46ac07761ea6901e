/*
 * Plain data classes carry an external archive search: ArchiveSearchRequest holds the query,
 * filters and paging, and ArchiveSearchResult returns a page of ArchiveItem records from one
 * source, each with its ArchiveImageReference entries. The rights fields follow
 * ArchiveRightsHelper, where ParseRightsUri turns RightsUri into Rights and DetermineUsage turns
 * Rights into Usage. Items and images each keep their own rights fields, so an image's rights can
 * differ from its item's.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.ExternalArchives;

// ============================================================================
// External Archive Search Models
// ============================================================================
public class ArchiveSearchRequest
{
    public string Query { get; set; } = string.Empty;
    public ArchiveType? ContentType { get; set; }
    public int? YearFrom { get; set; }
    public int? YearTo { get; set; }
    public string? Country { get; set; }
    public bool RequireImages { get; set; }
    /// <summary>
    /// When the caller sets neither value, a search asks for twenty items on page 1.
    /// </summary>
    public int Limit { get; set; } = 20;
    public int Page { get; set; } = 1;

    /// <summary>
    /// If true, only returns items with permissive licenses (CC0, Public Domain, CC-BY, CC-BY-SA).
    /// Default is true — we bias toward legally safe reuse.
    /// </summary>
    public bool OnlyPermissiveLicenses { get; set; } = true;
}

public class ArchiveSearchResult
{
    /// <summary>
    /// Each result holds a single Source, so results from several archives come back as separate
    /// objects.
    /// </summary>
    public ExternalArchiveSource Source { get; set; }
    public int TotalResults { get; set; }
    public int CurrentPage { get; set; }
    public List<ArchiveItem> Items { get; set; } = new();
    public long ExecutionTimeMs { get; set; }
    public string? Notes { get; set; }
}

public class ArchiveItem
{
    /// <summary>
    /// ExternalId and Source together identify the item, the same pair an ArchiveTakedownRecord
    /// uses.
    /// </summary>
    public string ExternalId { get; set; } = string.Empty;
    public ExternalArchiveSource Source { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Creator { get; set; }
    public string? DateCreated { get; set; }
    public int? Year { get; set; }
    public ArchiveType ContentType { get; set; }
    public ArchiveContentRights Rights { get; set; }
    public string? RightsUri { get; set; }
    public ArchiveContentUsage Usage { get; set; }
    /// <summary>
    /// GenerateAttribution builds this kind of text from Title, Creator, DataProvider, Source and
    /// Rights, and adds a license label only for CC0, Public Domain, CC BY and CC BY-SA.
    /// </summary>
    public string? AttributionText { get; set; }
    public string? DataProvider { get; set; }
    public string? Institution { get; set; }
    public string? Collection { get; set; }
    public string? License { get; set; }
    public string SourceUrl { get; set; } = string.Empty;
    public string? Country { get; set; }
    public List<ArchiveImageReference> Images { get; set; } = new();
    public Dictionary<string, string> Metadata { get; set; } = new();
    /// <summary>
    /// Set when the object is constructed, not when it is stored.
    /// </summary>
    public DateTimeOffset ImportedAt { get; set; } = DateTimeOffset.UtcNow;
    public bool IsTakenDown { get; set; }
    public string? TakedownReason { get; set; }
    public DateTimeOffset? TakedownRequestedAt { get; set; }
}

public class ArchiveImageReference
{
    public string SourceUrl { get; set; } = string.Empty;
    public ExternalArchiveSource Source { get; set; }
    public string? ThumbnailUrl { get; set; }
    public string? MediumUrl { get; set; }
    public string? FullUrl { get; set; }
    public string? IIIFInfoUrl { get; set; }
    public string? IIIFManifestUrl { get; set; }
    public string? Caption { get; set; }
    public ArchiveContentRights Rights { get; set; }
    public string? RightsUri { get; set; }
    public ArchiveContentUsage Usage { get; set; }
    public string? AttributionText { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public string? MimeType { get; set; }
}
