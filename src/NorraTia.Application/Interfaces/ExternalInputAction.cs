namespace NorraTia.Application.Interfaces;

/// <summary>
/// Types of actions that can be triggered by external inputs
/// </summary>
public enum ExternalInputAction
{
    /// <summary>Control button pressed</summary>
    PressButton,

    /// <summary>Control button released</summary>
    ReleaseButton,

    /// <summary>Toggle switch set to on position</summary>
    SetToggleOn,

    /// <summary>Toggle switch set to off position</summary>
    SetToggleOff,

    /// <summary>Toggle switch flipped</summary>
    ToggleToggle,

    /// <summary>Rotary encoder incremented</summary>
    IncrementRotary,

    /// <summary>Rotary encoder decremented</summary>
    DecrementRotary,

    /// <summary>Rotary encoder set to specific position</summary>
    SetRotaryPosition,

    /// <summary>Slider increased</summary>
    IncrementSlider,

    /// <summary>Slider decreased</summary>
    DecrementSlider,

    /// <summary>Slider set to specific value</summary>
    SetSliderValue,

    /// <summary>Key switch turned</summary>
    TurnKeySwitch,

    /// <summary>Counter / pulse count incremented</summary>
    IncrementCounter,

    /// <summary>Counter / pulse count decremented</summary>
    DecrementCounter,

    /// <summary>Counter reset to zero</summary>
    ResetCounter,

    /// <summary>Execute a macro sequence</summary>
    ExecuteMacro,

    /// <summary>Custom action</summary>
    Custom
}
