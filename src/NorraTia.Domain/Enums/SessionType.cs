namespace NorraTia.Domain.Enums;

/// <summary>
/// Kind of operating session.
/// </summary>
public enum SessionType
{
    Multiplayer = 0
}
