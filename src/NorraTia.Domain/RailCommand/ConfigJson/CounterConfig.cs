/*
 * Holds a counter element's settings as plain mutable integer properties, with minimum, maximum
 * and reset values left null when not given.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.ConfigJson;

/// <summary>Configuration for counter elements.</summary>
public class CounterConfig
{
    public int CurrentValue { get; set; }
    public int StartValue { get; set; }
    public int SwitchOnValue { get; set; }
    public int SwitchOffValue { get; set; }
    public int SymbolIndex { get; set; }
    public int? MinValue { get; set; }
    public int? MaxValue { get; set; }
    public int? ResetValue { get; set; }
}
