/*
 * Holds one signal cell's computed aspect and the reason text behind it.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

public class SignalCalculationResult
{
    public Guid SignalCellId { get; set; }
    public SignalAspect CalculatedAspect { get; set; }
    /// <summary>
    /// Starts empty rather than null until a reason is set.
    /// </summary>
    public string Reason { get; set; } = string.Empty;
}
