using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Rulebooks;

/// <summary>
/// Returns the countries that have system rulebooks,
/// along with the count of variants per country.
/// </summary>
public sealed class GetSystemRulebookCountriesQuery : IQuery<IReadOnlyList<SystemRulebookCountryDto>>;

/// <summary>
/// One row per country that has at least one system rulebook.
/// </summary>
public sealed record SystemRulebookCountryDto
{
    public required string CountryIso { get; init; }
    public required string CountryName { get; init; }
    /// <summary>
    /// Counts rulebook variants for the country, so it is at least one for any listed country.
    /// </summary>
    public int VariantCount { get; init; }
}
