using NorraTia.Application.Services.Signaling;
using NorraTia.Domain.RailCommand.Safety;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Builds one signal's <see cref="SignalCalculationContext"/> from live
/// <see cref="LayoutState"/> + topology.
/// </summary>
public interface ISignalCalculationContextBuilder
{
    /// <summary>
    /// Builds the context for one placement only. ISignalAspectPipeline calls this for each signal
    /// it recomputes.
    /// </summary>
    SignalCalculationContext Build(
        SignalPlacement placement,
        LayoutState state,
        LayoutTopology topology);
}
