using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// The fail-closed health seam: reports <see cref="SidecarHealthState.Unknown"/>
/// until the NIT-CQ-1.2 read-only health authority (rev4) lands. A dead sidecar is
/// detectable per-request timeout (Law 34), so this is the honest V1 posture.
/// </summary>
public sealed class UnavailableSidecarHealth : ISidecarHealth
{
    /// <summary>
    /// Always reports Unknown; health is never claimed as up or down.
    /// </summary>
    public SidecarHealthSnapshot GetCurrent() => SidecarHealthSnapshot.Unknown;
}
