namespace NorraTia.App.Services;

/// <summary>
/// How the CTC panel is driven for the current layout. Only PhysicalLive is described as
/// authoritative.
/// </summary>
public enum CtcLiveStateKind
{
    /// <summary>DEMO MODE — run a local lever-lock simulation.</summary>
    LocalSim,
    /// <summary>Register the panel io_device on a QuickTrack instance (authoritative).</summary>
    PhysicalLive,
    /// <summary>A layout is mounted and no io_device binding exists.</summary>
    PhysicalUnavailable,
}
