namespace NorraTia.Application.Models;

/// <summary>
/// Usage categories for analytics
/// </summary>
public enum UsageCategory
{
    /// <summary>
    /// Values are explicit, so stored categories keep their meaning even if members are reordered.
    /// </summary>
    Command = 0,
    Query = 1,
    PageView = 2,
    Interaction = 3,
    Api = 4,
    External = 5,
    Business = 6,
    Error = 7,
    Session = 8,
    System = 9
}
