namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Response taken on a safety violation.
/// </summary>
public enum ViolationResponseType
{
    EnforceEmergencyStop = 0
}
