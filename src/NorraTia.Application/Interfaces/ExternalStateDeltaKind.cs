namespace NorraTia.Application.Interfaces;

/// <summary>
/// What kind of layout-side state the delta describes.
/// </summary>
public enum ExternalStateDeltaKind
{
    /// <summary>
    /// Two kinds only; each delta carries either a signal aspect or a turnout position.
    /// </summary>
    SignalAspect,
    TurnoutPosition
}
