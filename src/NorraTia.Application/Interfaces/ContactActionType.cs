namespace NorraTia.Application.Interfaces;

/// <summary>
/// Types of actions that a contact can trigger.
/// </summary>
public enum ContactActionType
{
    /// <summary>
    /// EmergencyStop is a separate action from SetSpeed.
    /// </summary>
    SetSpeed,
    EmergencyStop,
    ActivateFunction,
    DeactivateFunction,
    ToggleFunction,
    PlaySound,
    SendDccCommand,
    SetVariable,
    IncrementCounter,
    TriggerRoute,
    SetSignal,
    Custom
}
