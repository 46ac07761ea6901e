/*
 * Describes museums for a directory. MuseumDto is one museum's full profile with its favorite
 * data, and MuseumSearchResult wraps one page of MuseumListDto rows with the total count, the
 * paging values and the filter options.
 */
namespace NorraTia.Application.DTOs.Museums;

/// <summary>
/// A museum organisation's public profile: address, roster links and collection size.
/// </summary>
public class MuseumDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? City { get; set; }
    public string? Country { get; set; }
    public string? Description { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? State { get; set; }
    public string? PostalCode { get; set; }
    public string? Website { get; set; }
    public string? CollectionSize { get; set; }
    public string? RosterPublic { get; set; }
    public string? RosterUrl { get; set; }
    public string? CountSourceUrl { get; set; }
    public string? MuseumNotes { get; set; }
    /// <summary>
    /// The coordinates are nullable decimals, so either one may be absent.
    /// </summary>
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    public DateTime? LastVerifiedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool IsFavorited { get; set; }
    public int FavoriteCount { get; set; }
}

/// <summary>
/// One page of the museum directory with the filter values it offers.
/// </summary>
public class MuseumSearchResult
{
    public List<MuseumListDto> Museums { get; set; } = new();
    /// <summary>
    /// Stored apart from the Museums list and need not equal its length; for example, a TotalCount
    /// of 45 with a PageSize of 20 spans 3 pages.
    /// </summary>
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
    public List<string> AvailableCountries { get; set; } = new();
    /// <summary>
    /// Maps string status keys to integer counts and starts empty.
    /// </summary>
    public Dictionary<string, int> RosterStatusCounts { get; set; } = new();
}
