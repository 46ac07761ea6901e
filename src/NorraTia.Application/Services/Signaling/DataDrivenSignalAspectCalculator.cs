/*
 * Applies the common Stop guards, then leaves the aspect choice to the progression rules of a
 * loaded signaling system. It builds the result from that system's definition of the resulting
 * aspect. The system is either passed in directly or fetched from a provider by code on first use.
 */
namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// Works out which aspect a signal shows from the progression rules and aspect
/// definitions of a loaded signaling system.
/// </summary>
public sealed class DataDrivenSignalAspectCalculator : ISignalAspectCalculator
{
    /// <summary>
    /// Filled either by the first constructor or lazily by the first Calculate call that gets past
    /// the guards. Once non-null it is reused for every later call.
    /// </summary>
    private LoadedSignalingSystem? _system;
    private readonly ISignalingSystemProvider? _provider;
    private readonly string _systemCode;

    public DataDrivenSignalAspectCalculator(LoadedSignalingSystem system)
    {
        _system = system ?? throw new ArgumentNullException(nameof(system));
        _systemCode = system.Code;
    }

    public DataDrivenSignalAspectCalculator(ISignalingSystemProvider provider, string systemCode)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));

        if (string.IsNullOrWhiteSpace(systemCode))
            throw new ArgumentException("System code is required", nameof(systemCode));

        _systemCode = systemCode;
    }

    public string SystemCode => _systemCode;

    public SignalCalculationResult Calculate(SignalCalculationContext context)
    {
        if (context.IsSignalHeld)
            return SignalCalculationResult.Stop("Signal held by dispatcher", true);

        if (context.IsBlockOccupied)
            return SignalCalculationResult.Stop("Block occupied", true);

        if (!context.IsRouteLocked && !context.IsDistantSignal)
            return SignalCalculationResult.Stop("No route locked through interlocking", false);

        if (string.IsNullOrEmpty(context.NextSignalAspectCode))
            return SignalCalculationResult.Stop("No next signal (end of controlled territory)", true);

        // If the provider returns null the field stays null, so a later call tries to load again
        // instead of caching the miss. Loading happens only after the guards, so a held or
        // occupied signal never triggers it.
        var system = _system ?? (_system = _provider?.Load(_systemCode));

        if (system is null)
            return SignalCalculationResult.Stop($"Signaling system '{_systemCode}' data not loaded", false);

        var match = system.MatchProgression(context);

        if (match is null)
            return SignalCalculationResult.Stop("No progression rule matched", false);

        // A matched rule whose resulting code has no aspect definition yields Stop, so no aspect
        // is returned without a name or speed.
        if (!system.AspectsByCode.TryGetValue(match.ResultingAspectCode, out var aspect))
            return SignalCalculationResult.Stop(
                $"Resulting aspect '{match.ResultingAspectCode}' not defined for {system.Code}", false);

        // Example: next aspect "Y" on a diverging route gives the reason "Next=Y, diverging". The
        // code, name, speed and rule number all come from the aspect definition.
        return new SignalCalculationResult
        {
            AspectCode = aspect.Code,
            AspectName = aspect.Name,
            MaxSpeedMph = aspect.MaxSpeedMph,
            RuleReference = aspect.RuleNumber,
            Reason = $"Next={context.NextSignalAspectCode}" + (context.IsDivergingRoute ? ", diverging" : string.Empty)
        };
    }
}
