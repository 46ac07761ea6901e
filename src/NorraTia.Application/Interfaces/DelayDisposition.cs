/*
 * Delay dispositions with implicit values; Hold is 0, the default when unset.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Delay dispositions.
/// </summary>
public enum DelayDisposition
{
    Hold,
    Recrew,
    RunAsSection,
    Annul,
    Reroute,
    ReleaseAtYard,
    SetOnSiding,
    SetCarsOutAtTrack,
    CrewRequestedRecoveryAssistance
}
