namespace NorraTia.Domain.Enums;

/// <summary>
/// Category a daily puzzle belongs to.
/// </summary>
public enum PuzzleCategory
{
    Switching = 0,
    Operations = 1,
    Management = 2,
    Leadership = 3,
    Executive = 4
}
