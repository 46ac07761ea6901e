namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Classification of a UE5 semantic state, with <see cref="ExternalDelta"/> as the degrade path.
/// </summary>
public enum Ue5StateMapKind
{
    /// <summary>Intentional-ignore marker.</summary>
    Ignore,
    Occupancy,
    /// <summary>
    /// States that cannot be classified fall back to this value.
    /// </summary>
    ExternalDelta,
}

/// <summary>
/// Outcome of a train identity resolution.
/// </summary>
public enum TrainIdentityResolutionStatus
{
    Resolved,
    Unassigned,
    Unknown,
    /// <summary>
    /// More than one train matches the detection address.
    /// </summary>
    Ambiguous,
}
