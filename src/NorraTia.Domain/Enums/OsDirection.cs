namespace NorraTia.Domain.Enums;

/// <summary>
/// Direction authorized through an OS section.
/// </summary>
public enum OsDirection
{

}
