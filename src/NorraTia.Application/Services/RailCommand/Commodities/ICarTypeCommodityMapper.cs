namespace NorraTia.Application.Services.RailCommand.Commodities;

/// <summary>
/// How a <see cref="CarTypeCommodityMapping"/> was resolved.
/// </summary>
public enum CarTypeMappingSource
{
    /// <summary>Exact hit in the declared <c>CommodityCrosswalk</c> rows.</summary>
    Crosswalk,

    /// <summary>No crosswalk hit — resolved by the equipment-taxonomy heuristic.</summary>
    Heuristic,

    /// <summary>Neither resolved a usable commodity.</summary>
    Unmapped,
}

/// <summary>
/// Maps car types to commodities for an organization.
/// </summary>
public interface ICarTypeCommodityMapper
{
    /// <summary>
    /// The result is keyed by car type. Each mapping records whether it came from a crosswalk, from
    /// the heuristic, or was left unmapped.
    /// </summary>
    Task<IReadOnlyDictionary<string, CarTypeCommodityMapping>> MapAsync(IEnumerable<string> carTypes, Guid organizationId, CancellationToken cancellationToken = default);
}
