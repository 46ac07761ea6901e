namespace NorraTia.Application.Interfaces;

/// <summary>
/// Types of events in the external panel lifecycle
/// </summary>
public enum ExternalPanelEventType
{
    /// <summary>External panel input received</summary>
    InputReceived,

    /// <summary>Input matched a mapping and was forwarded</summary>
    InputRouted,

    /// <summary>Input failed to match any mapping</summary>
    InputFailed,

    /// <summary>Output value sent to external panel</summary>
    OutputSent,

    /// <summary>Connection to external panel log file opened</summary>
    PanelConnected,

    /// <summary>Connection to external panel log file closed</summary>
    PanelDisconnected
}
