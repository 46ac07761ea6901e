namespace NorraTia.Application.Interfaces;

/// <summary>
/// The bidirectional hardware integration pivot.
///
/// Two traffic styles flow through one service:
///
///   1. Inbound (hardware -> simulation). A throttle or control deck notch
///      moves a Slider, a button push fires an ActionButton command, a turnout
///      lever flips a Toggle. The service normalises the raw value, debounces
///      fast-moving inputs, and dispatches the bound simulation action.
///
///   2. Outbound (simulation -> hardware). A train arrives, an occupancy block
///      flips, a derail event fires. The service formats the line and forwards
///      it to every bound output driver.
///
/// The service is host-agnostic - it does not own a transport. A WIN-11 host
/// registers serial / UDP / WebSocket drivers via <see cref="BindOutput"/> and
/// pushes inbound events via <see cref="ProcessHardwareInput"/>; a macOS host
/// wires up SlingMod SRCP or DCC++ EX.
/// </summary>
public interface IExternalPanelService
{
    /// <summary>
    /// Adds a virtual panel to the active layout. Returns the assigned panel id.
    /// </summary>
    ExternalPanelDefinition RegisterPanel(Guid layoutId, ExternalPanelRegistration request);

    /// <summary>Removes a panel registration plus every binding that referenced it.</summary>
    void UnregisterPanel(Guid layoutId, Guid panelId);

    /// <summary>Returns the panel definition, or null when the id is unknown.</summary>
    ExternalPanelDefinition? GetPanel(Guid layoutId, Guid panelId);

    /// <summary>Enumerates the panels now visible on the layout.</summary>
    IReadOnlyList<ExternalPanelDefinition> GetPanels(Guid layoutId);

    /// <summary>Persists a binding for an inbound hardware control channel.</summary>
    void BindInput(Guid layoutId, Guid panelId, ExternalInputBinding binding);

    /// <summary>Removes an inbound binding.</summary>
    void UnbindInput(Guid layoutId, Guid panelId, Guid bindingId);

    /// <summary>
    /// Returns the inbound bindings for one panel, as persisted by BindInput and not yet removed by
    /// UnbindInput or UnregisterPanel.
    /// </summary>
    IReadOnlyList<ExternalInputBinding> GetInputBindings(Guid layoutId, Guid panelId);

    /// <summary>Persists a binding for an outbound simulation trigger.</summary>
    void BindOutput(Guid layoutId, Guid panelId, ExternalOutputBinding binding);

    /// <summary>Removes an outbound binding.</summary>
    void UnbindOutput(Guid layoutId, Guid panelId, Guid bindingId);

    /// <summary>
    /// Returns the outbound bindings for one panel; these are the triggers ProcessTick forwards
    /// formatted command lines to, so an empty list means the panel receives no outbound traffic.
    /// </summary>
    IReadOnlyList<ExternalOutputBinding> GetOutputBindings(Guid layoutId, Guid panelId);

    /// <summary>
    /// Hot path called by the host hardware service every time a control on the
    /// panel moves. Synchronous on purpose - hardware polling threads must not
    /// stall behind an async frame. Long-running side effects (commanding the
    /// train to a new speed step, for example) are queued through the host's
    /// own background mediator.
    /// </summary>
    ExternalInputResult ProcessHardwareInput(
        Guid layoutId,
        Guid panelId,
        HardwareInputEvent inputEvent);

    /// <summary>
    /// Forwards a simulation tick to the panel's outbound triggers (Time,
    /// TrainArrived, OccupancyChanged). Outbound drivers receive a
    /// rate-limited feed of formatted command lines via the host driver.
    /// </summary>
    void ProcessTick(Guid layoutId, TimeSpan elapsed);

    /// <summary>
    /// Drains any pending outbound hardware commands for the panel. The host
    /// driver pulls these once per cycle and flushes them to the wire.
    /// </summary>
    IReadOnlyList<HardwareOutputCommand> GetPendingOutputCommands(Guid layoutId, Guid panelId);

    /// <summary>Marks pending output commands as delivered (clears the queue).</summary>
    void AcknowledgeOutputCommands(Guid layoutId, Guid panelId);

    /// <summary>Subscribes the UI to panel events.</summary>
    IDisposable Subscribe(Guid layoutId, Action<ExternalPanelEvent> callback);
}
