using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Constants;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Rulebooks;

/// <summary>
/// Returns the list of rulebook flavors available for the given country ISO code. Each
/// flavor represents one Active system rulebook variant (e.g., USA-Western, USA-Eastern,
/// GBR-Network, GBR-Signal). Used by the Platform-tab right-panel flavor-switcher dropdown.
/// </summary>
public sealed class GetSystemRulebookFlavorsByCountryQuery : IQuery<IReadOnlyList<SystemRulebookFlavorDto>>
{
    /// <summary>ISO 3166-1 alpha-3 country code (case-insensitive). Example: "USA", "GBR".</summary>
    public required string CountryIso { get; init; }
}
