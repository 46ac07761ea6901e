namespace NorraTia.Application.Interfaces;

// ---------------------------------------------------------------------------
// IPanelControlService — Stateful control-panel widget manager
// ---------------------------------------------------------------------------

/// <summary>
/// Manages the runtime state of physical/virtual control-panel widgets on an
/// interlocking panel layout. Buttons, switches, toggles, indicators, rotary
/// selectors, counters, and dials all retain mutable state per widget instance.
/// </summary>
public interface IPanelControlService
{
    // -----------------------------------------------------------------------
    // Registration — bind a PanelControl to the service (called once at load)
    // -----------------------------------------------------------------------

    /// <summary>
    /// Register a panel control definition with its latching configuration.
    /// The control becomes available for user interactions.
    /// </summary>
    PanelControlDefinition RegisterControl(Guid layoutId, PanelControlRegistration request);

    /// <summary>
    /// Remove a control from the service (e.g. when the panel layout is unloaded).
    /// </summary>
    void UnregisterControl(Guid layoutId, Guid controlId);

    /// <summary>
    /// Retrieve metadata for a registered control.
    /// </summary>
    PanelControlDefinition? GetControl(Guid layoutId, Guid controlId);

    /// <summary>
    /// List all registered controls for a panel layout.
    /// </summary>
    IReadOnlyList<PanelControlDefinition> GetControls(Guid layoutId);

    /// <summary>
    /// List all controls assigned to a specific page group.
    /// </summary>
    IReadOnlyList<PanelControlDefinition> GetControlsByPage(Guid layoutId, string pageId);

    /// <summary>
    /// List all controls in a mutually exclusive group.
    /// </summary>
    IReadOnlyList<PanelControlDefinition> GetControlsByGroup(Guid layoutId, string groupId);

    // -----------------------------------------------------------------------
    // Button interactions
    // -----------------------------------------------------------------------

    /// <summary>
    /// User presses a button (down event).
    /// </summary>
    PanelActionResult PressButton(Guid layoutId, Guid controlId);

    /// <summary>
    /// User releases a button (up event).
    /// </summary>
    PanelActionResult ReleaseButton(Guid layoutId, Guid controlId);

    // -----------------------------------------------------------------------
    // Toggle / Switch interactions
    // -----------------------------------------------------------------------

    /// <summary>
    /// Set a two-position toggle/switch state.
    /// </summary>
    PanelActionResult SetToggle(Guid layoutId, Guid controlId, bool isOn);

    // -----------------------------------------------------------------------
    // Rotary selector interactions
    // -----------------------------------------------------------------------

    /// <summary>
    /// Set a rotary selector to a specific position.
    /// </summary>
    PanelActionResult SetRotaryPosition(Guid layoutId, Guid controlId, int position);

    // -----------------------------------------------------------------------
    // Counter interactions
    // -----------------------------------------------------------------------

    /// <summary>Increment a counter.</summary>
    PanelActionResult IncrementCounter(Guid layoutId, Guid controlId, int amount = 1);

    /// <summary>Decrement a counter.</summary>
    PanelActionResult DecrementCounter(Guid layoutId, Guid controlId, int amount = 1);

    /// <summary>Set a counter to an absolute value.</summary>
    PanelActionResult SetCounterValue(Guid layoutId, Guid controlId, int value);

    /// <summary>Reset a counter.</summary>
    PanelActionResult ResetCounter(Guid layoutId, Guid controlId);

    /// <summary>Retrieve the current counter value.</summary>
    int GetCounterValue(Guid layoutId, Guid controlId);

    // -----------------------------------------------------------------------
    // Slider / Dial interactions
    // -----------------------------------------------------------------------

    /// <summary>
    /// Set a slider or dial to a specific value.
    /// </summary>
    PanelActionResult SetSliderValue(Guid layoutId, Guid controlId, decimal value);

    // -----------------------------------------------------------------------
    // Key switch interactions
    // -----------------------------------------------------------------------

    /// <summary>
    /// Turn a key switch to the unlock or locked position.
    /// </summary>
    PanelActionResult TurnKeySwitch(Guid layoutId, Guid controlId, bool unlock);

    // -----------------------------------------------------------------------
    // State inspection
    // -----------------------------------------------------------------------

    /// <summary>
    /// Retrieve the full runtime state of a control.
    /// </summary>
    PanelControlState GetControlState(Guid layoutId, Guid controlId);

    /// <summary>
    /// Retrieve state for all controls on a panel layout.
    /// </summary>
    IReadOnlyList<PanelControlState> GetAllControlStates(Guid layoutId);

    // -----------------------------------------------------------------------
    // Indicator-only control (no user input, driven by logic)
    // -----------------------------------------------------------------------

    /// <summary>
    /// Set the display state of an indicator or status light. Used for block
    /// occupancy lamps, signal clear lamps, point detection lamps, etc.
    /// </summary>
    void SetIndicatorState(Guid layoutId, Guid controlId, IndicatorState state);

    /// <summary>
    /// Bind an indicator to a source entity.
    /// </summary>
    void BindIndicator(Guid layoutId, Guid controlId, IndicatorBinding binding);

    // -----------------------------------------------------------------------
    // Bulk operations
    // -----------------------------------------------------------------------

    /// <summary>
    /// Reset all controls on a panel to their default states.
    /// </summary>
    void ResetAll(Guid layoutId);

    /// <summary>
    /// Disable a control — it will no longer accept interactions until recommissioned.
    /// </summary>
    void Decommission(Guid layoutId, Guid controlId);

    /// <summary>
    /// Re-enable a previously decommissioned control.
    /// </summary>
    void Recommission(Guid layoutId, Guid controlId);

    /// <summary>
    /// Check if a control is currently decommissioned.
    /// </summary>
    bool IsDecommissioned(Guid layoutId, Guid controlId);

    // -----------------------------------------------------------------------
    // Page management
    // -----------------------------------------------------------------------

    /// <summary>Create or update a panel page group.</summary>
    void RegisterPage(Guid layoutId, PanelPage page);

    /// <summary>Remove a panel page group.</summary>
    void UnregisterPage(Guid layoutId, string pageId);

    /// <summary>List all registered pages for a panel layout.</summary>
    IReadOnlyList<PanelPage> GetPages(Guid layoutId);

    // -----------------------------------------------------------------------
    // Button group management
    // -----------------------------------------------------------------------

    /// <summary>Register a mutually exclusive button group.</summary>
    void RegisterGroup(Guid layoutId, PanelButtonGroup group);

    /// <summary>List all mutually exclusive button groups.</summary>
    IReadOnlyList<PanelButtonGroup> GetGroups(Guid layoutId);

    // -----------------------------------------------------------------------
    // Event subscriptions
    // -----------------------------------------------------------------------

    /// <summary>
    /// Subscribe to control state change events for a panel layout.
    /// Returns an IDisposable to unsubscribe.
    /// </summary>
    IDisposable Subscribe(Guid layoutId, Action<PanelControlEvent> callback);

    // -----------------------------------------------------------------------
    // Tick engine
    // -----------------------------------------------------------------------

    /// <summary>
    /// Process a control tick cycle for the elapsed time.
    /// </summary>
    void ProcessTick(Guid layoutId, TimeSpan elapsed);
}
