namespace NorraTia.Application.Interfaces;

/// <summary>
/// Hardware input type definitions
/// </summary>
public enum HardwareInputType
{
    /// <summary>Control has been pressed (momentary)</summary>
    ButtonPress,
    
    /// <summary>Control has been released</summary>
    ButtonRelease,
    
    /// <summary>Toggle switch set to on position</summary>
    SwitchOn,
    
    /// <summary>Toggle switch set to off position</summary>
    SwitchOff,
    
    /// <summary>Rotary encoder incremented</summary>
    EncoderIncrement,
    
    /// <summary>Rotary encoder decremented</summary>
    EncoderDecrement,
    
    /// <summary>Slider / potentiometer value changed</summary>
    AnalogChange,
    
    /// <summary>Sensor contact closure (lit / on)</summary>
    ContactClosure,
    
    /// <summary>Sensor contact open (held / off)</summary>
    ContactOpen
}
