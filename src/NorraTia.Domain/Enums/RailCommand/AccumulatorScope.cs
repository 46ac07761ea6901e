namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// What a rule accumulator counts over.
/// </summary>
public enum AccumulatorScope
{
    Entity = 0,
    Layout = 1,
    Carrier = 2,
    Network = 3
}
