namespace NorraTia.Domain.Enums;

/// <summary>
/// Alert level of a yard.
/// </summary>
public enum YardAlertLevel
{
    Normal = 0
}
