namespace NorraTia.Domain.Enums;

/// <summary>
/// Category of a report one player files against another.
/// </summary>
public enum PlayerReportCategory
{
    Harassment = 0,
    Cheating = 1,
    Other = 2
}
