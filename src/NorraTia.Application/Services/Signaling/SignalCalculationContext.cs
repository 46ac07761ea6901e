namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// Input snapshot used by an ISignalAspectCalculator.
/// - Block control logic determines movement permission
/// - The next signal's aspect drives the displayed aspect
/// - Route and signal capability constrain the result
/// </summary>
public class SignalCalculationContext
{
    /// <summary>True if track circuit beyond this signal is occupied.</summary>
    public bool IsBlockOccupied { get; set; }

    /// <summary>True if a dispatcher hold is in effect.</summary>
    public bool IsSignalHeld { get; set; }

    /// <summary>The aspect code (e.g., "G", "YG", "R") of the next signal down the line.</summary>
    public string? NextSignalAspectCode { get; set; }

    /// <summary>The aspect code of the signal after the next one.</summary>
    public string? SecondNextSignalAspectCode { get; set; }

    /// <summary>True if the route through this signal diverges from the main line.</summary>
    public bool IsDivergingRoute { get; set; }

    /// <summary>True if this signal is a "distant" signal.</summary>
    public bool IsDistantSignal { get; set; }

    /// <summary>True if the interlocking has locked a route from this signal.</summary>
    public bool IsRouteLocked { get; set; }

    /// <summary>Max authorized speed in MPH for the current track segment.</summary>
    public int? RouteSpeedLimitMph { get; set; }

    /// <summary>True if the signal location has cab signal equipment.</summary>
    public bool HasCabSignalEquipment { get; set; }

    /// <summary>
    /// The speed classification for the diverging route
    /// (e.g., "Medium", "Limited", "Slow"). Null for straight routes.
    /// </summary>
    public string? DivergingSpeedClass { get; set; }

    /// <summary>
    /// Number of signal heads. Determines which aspects are displayable.
    /// 1 = single-head: only G/Y/R available
    /// 2+ = multi-head: Y_ / YY / YG available
    /// </summary>
    public int NumberOfHeads { get; set; } = 1;
}
