namespace NorraTia.Application.Interfaces;

/// <summary>
/// What an indicator on a control panel is bound to.
/// </summary>
public enum IndicatorBindingType
{
    /// <summary>
    /// Each binding is a condition that turns the indicator on when true.
    /// </summary>
    BlockOccupied,
    TurnoutNormal,
    TurnoutDiverging,
    SignalClear,
    SignalStop,
    TrackPowerOn,
    RouteSet,
    VariableTrue,
    FlagmanClear,
    FlagmanOccupied,
    ContactActive,
    Custom,
}

/// <summary>
/// How an indicator holds its state over time.
/// </summary>
public enum IndicatorMemoryMode
{
    /// <summary>
    /// None shows raw state; the other modes delay, hold or smooth changes before display.
    /// </summary>
    None,
    HoldDelay,
    Latching,
    AntiFlicker,
}

/// <summary>
/// Display state of an indicator.
/// </summary>
public enum IndicatorState
{
    /// <summary>
    /// Off is the default (0).
    /// </summary>
    Off,
    On,
    Flashing,
    FlashingFast,
    Alternating,
    Error,
}

/// <summary>
/// Action executed by a panel control.
/// </summary>
public enum PanelActionType
{
    /// <summary>
    /// Custom stays last; values are ordinal, so members must be added before it, not between
    /// existing ones, if values are stored.
    /// </summary>
    ThrowTurnout,
    CloseTurnout,
    ToggleTurnout,
    SetRoute,
    ClearRoute,
    SetSignalAspect,
    SetTrackPower,
    SetBlockPower,
    SetSpeed,
    EmergencyStop,
    ActivateFunction,
    DeactivateFunction,
    ExecuteMacro,
    SetVariable,
    PlaySound,
    StartAutoTrain,
    StopAutoTrain,
    ActivateContact,
    SetOperatingMode,
    LockTurnout,
    UnlockTurnout,
    LockSignal,
    UnlockSignal,
    StartTimer,
    CancelTimer,
    ResetTimer,
    ShowMessage,
    EnableRule,
    DisableRule,
    SwitchPage,
    IncrementCounter,
    DecrementCounter,
    ResetCounter,
    SetIndicator,
    ReverseDirection,
    SendDccCommand,
    Custom,
}

/// <summary>
/// Event raised by a panel control.
/// </summary>
public enum PanelControlEventType
{
    /// <summary>
    /// Pressed and Released come in pairs for a pushbutton; ToggledOn and ToggledOff for a toggle
    /// switch.
    /// </summary>
    Pressed,
    Released,
    ToggledOn,
    ToggledOff,
    RotaryChanged,
    SliderChanged,
    IndicatorChanged,
    KeyTurned,
    CounterChanged,
    CounterThresholdReached,
    GroupSelectionChanged,
    TextDisplayChanged,
    AccessoryToggled,
}

/// <summary>
/// Kind of panel control.
/// </summary>
public enum PanelControlType
{
    /// <summary>
    /// IndicatorLamp, Label and TextDisplay are display-only control kinds.
    /// </summary>
    Pushbutton,
    ToggleSwitch,
    RotarySelector,
    IndicatorLamp,
    Slider,
    KeySwitch,
    Counter,
    Label,
    TextDisplay,
    Accessory,
}

/// <summary>
/// Color state of a track segment on a panel.
/// </summary>
public enum TrackColorState
{
    /// <summary>
    /// Default (0) is the uncoloured state.
    /// </summary>
    Default,
    Occupied,
    Reserved,
    RouteSet,
    Locked,
    Fault,
    Selected,
    Highlighted,
    BlockAssigned,
    SignalAspect,
    SwitchThrown,
    TrainPresent,
}

/// <summary>
/// Size of a switchboard symbol.
/// </summary>
public enum SwitchboardSymbolSize
{
    /// <summary>
    /// Starts at 1, so 0 is not a valid size and an unset field is detectable.
    /// </summary>
    Tiny = 1,
    Small,
    Medium,
    Large,
    ExtraLarge,
}

/// <summary>
/// QR code error correction level.
/// </summary>
public enum QrErrorCorrectionLevel
{
    /// <summary>
    /// QR error correction levels from lowest (L) to highest (H); ordinal order matches strength.
    /// </summary>
    L,
    M,
    Q,
    H,
}
