namespace NorraTia.Application.Interfaces;

/// <summary>
/// Types of conditions that trigger external panel output
/// </summary>
public enum ExternalOutputCondition
{
    /// <summary>Control is On/Pressed</summary>
    ControlIsOn,

    /// <summary>Control is Off/Released</summary>
    ControlIsOff,

    /// <summary>Indicator is On/Lit</summary>
    IndicatorIsOn,

    /// <summary>Indicator is Flashing</summary>
    IndicatorIsFlashing,

    /// <summary>Counter value exceeds threshold</summary>
    CounterAboveThreshold,

    /// <summary>Slider value exceeds threshold</summary>
    SliderAboveValue,

    /// <summary>Text display value set</summary>
    TextDisplayValue,

    /// <summary>Custom output condition</summary>
    Custom
}
