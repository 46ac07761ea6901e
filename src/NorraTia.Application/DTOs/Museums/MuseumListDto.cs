namespace NorraTia.Application.DTOs.Museums;

/// <summary>
/// Museum list item for search results
/// </summary>
public class MuseumListDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? City { get; set; }
    public string? Country { get; set; }

    /// <summary>Full street address line</summary>
    public string? AddressLine1 { get; set; }

    /// <summary>US state abbreviation or European province</summary>
    public string? State { get; set; }

    /// <summary>Postal/zip code</summary>
    public string? PostalCode { get; set; }
    /// <summary>
    /// Collection size is kept as free text, not a number.
    /// </summary>
    public string? CollectionSize { get; set; }
    public string? RosterPublic { get; set; }
    /// <summary>
    /// The match is exact and case-sensitive, so only "Yes" or "Partial" count; null, "No", "yes"
    /// or any other value gives false.
    /// </summary>
    public bool HasRoster => RosterPublic == "Yes" || RosterPublic == "Partial";
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    /// <summary>
    /// Both coordinates must be present; a record with only one of them is treated as having none.
    /// </summary>
    public bool HasCoordinates => Latitude.HasValue && Longitude.HasValue;
    public bool IsFavorited { get; set; }
}
