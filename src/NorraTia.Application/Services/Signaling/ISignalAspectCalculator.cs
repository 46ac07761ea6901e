/*
 * Computes one signal's aspect for the single signaling system named by SystemCode, using a
 * prepared calculation context.
 */
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// Single-system aspect calculation.
/// </summary>
public interface ISignalAspectCalculator
{
    string SystemCode { get; }
    SignalCalculationResult Calculate(SignalCalculationContext context);
}
