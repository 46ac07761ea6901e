/*
 * Carries a rolling stock item's speed profile as forward and reverse step lists, each step
 * pairing scale speed with stopping distance.
 */
namespace NorraTia.Application.DTOs.RailCommand;

public sealed class SpeedProfileDto
{
    public Guid RollingStockId { get; init; }
    /// <summary>True when the loco's CV 67 speed table has 28 populated entries.</summary>
    public bool IsCalibrated { get; init; }
    /// <summary>
    /// Both lists are required, so every initializer must supply them.
    /// </summary>
    public required List<SpeedStepDto> ForwardSteps { get; init; }
    public required List<SpeedStepDto> ReverseSteps { get; init; }
}

public sealed class SpeedStepDto
{
    public int Step { get; init; }
    public decimal ScaleMph { get; init; }
    public decimal StoppingMm { get; init; }
}
