namespace NorraTia.Domain.Enums;

/// <summary>
/// Priority of a system message.
/// </summary>
public enum SystemMessagePriority
{
    Minimal = 0,
    Low = 1,
    Normal = 2,
    High = 3,
    Critical = 4,
    Emergency = 5,
    Maintenance = 6
}
