using NorraTia.Domain.Enums;

namespace NorraTia.Application.Economy.Services;

/// <summary>
/// Corridor distances of the economy layer.
/// </summary>
public interface ICorridorService
{
    /// <summary>
    /// The effective corridor distance in statute miles for a great-circle distance in km;
    /// every mode is taken at the straight-line distance.
    /// </summary>
    public static double ComputeEffectiveDistanceMiles(double km, EconomyMode mode) => km / 1.609344;
}
