namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a communication between roles.
/// </summary>
public enum CommStatus
{
    Sent = 0,
    Read = 1,
    Acknowledged = 2,
    Disputed = 3,
    Acted = 4
}
