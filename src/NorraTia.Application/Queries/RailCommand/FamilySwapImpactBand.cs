namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Impact band of a family swap.
/// </summary>
public enum FamilySwapImpactBand
{
    /// <summary>
    /// Green is 0 and so the default band.
    /// </summary>
    Green,
    Amber,
    Red
}
