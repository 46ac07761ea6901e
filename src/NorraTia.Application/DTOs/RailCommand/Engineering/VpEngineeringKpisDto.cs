namespace NorraTia.Application.DTOs.RailCommand.Engineering;

/// <summary>
/// VP Engineering dashboard tiles: network track quality, speed-restriction sites, miles at
/// risk, capital program burn and maintenance window counts. Null where no data backs a figure.
/// </summary>
public sealed record VpEngineeringKpisDto
{
    public decimal? NetworkAvgTqi { get; init; }
    public decimal? NetworkTqiEwma { get; init; }
    public int StateCount { get; init; }
    public int SitesOverSpt { get; init; }
    public decimal MilesAtTqiRisk { get; init; }
    public decimal CapitalProgramBudgetTotal { get; init; }
    public decimal CapitalProgramSpentTotal { get; init; }
    public decimal? CapitalProgramBurnRate { get; init; }
    public int InMaintenanceWindows { get; init; }
    public int AuthorizedMaintenanceWindows { get; init; }
    public int RequestedMaintenanceWindows { get; init; }
    public int ActiveGangs { get; init; }
}
