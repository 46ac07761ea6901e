namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// When a rule accumulator is reset.
/// </summary>
public enum AccumulatorResetPolicy
{
    PerLayout = 0,
    PerCarrier = 1,
    Never = 2,
    NeverReset = 3
}
