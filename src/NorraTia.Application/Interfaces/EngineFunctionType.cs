namespace NorraTia.Application.Interfaces;

/// <summary>
/// Types of engine functions with real-world parity
/// </summary>
public enum EngineFunctionType
{
    /// <summary>
    /// Momentary functions release on their own; Virtual functions are not sent to hardware.
    /// </summary>
    Toggle,
    Momentary,
    Virtual
}
