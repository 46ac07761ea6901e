/*
 * Speed calibration for one rolling stock item, with separate forward and reverse step lists that
 * give scale speed and stopping distance for each step.
 */
namespace NorraTia.Application.Interfaces;

public sealed class RscalSpeedStep
{
    public byte StepNumber { get; init; }
    public float ScaleMph { get; init; }
    public float StoppingMm { get; init; }
}

public sealed class RscalRecord
{
    public Guid RollingStockId { get; init; }
    public List<RscalSpeedStep> ForwardSteps { get; init; } = [];
    public List<RscalSpeedStep> ReverseSteps { get; init; } = [];
}
