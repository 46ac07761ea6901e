namespace NorraTia.Application.Queries.RailCommand.Rulebooks;

/// <summary>
/// One row in the left-rail country list of the RailCommand rulebook management page.
/// VariantCount counts the number of distinct Active system rulebooks for the country
/// (e.g., USA = 2 because USA-Western and USA-Eastern are separate citations).
/// </summary>
public sealed class SystemRulebookCountryDto
{
    /// <summary>ISO 3166-1 alpha-3 country code (e.g., "USA", "GBR"). Parsed from the citation prefix.</summary>
    public required string CountryIso { get; init; }

    /// <summary>Human-readable country name resolved via the display-name lookup. Falls back to CountryIso if lookup misses.</summary>
    public required string CountryName { get; init; }

    /// <summary>Number of distinct Active system rulebooks for this country.</summary>
    public required int VariantCount { get; init; }
}
