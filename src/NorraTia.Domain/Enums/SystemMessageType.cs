namespace NorraTia.Domain.Enums;

/// <summary>
/// Type of a system message.
/// </summary>
public enum SystemMessageType
{
    Emergency = 0,
    Maintenance = 1,
    Release = 2,
    History = 3,
    Blog = 4,
    Urgent = 5,
    Feature = 6,
    Tip = 7,
    AdHoc = 8,
    Promotional = 9
}
