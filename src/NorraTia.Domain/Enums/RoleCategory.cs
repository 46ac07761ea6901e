namespace NorraTia.Domain.Enums;

/// <summary>
/// Category of a role.
/// </summary>
public enum RoleCategory
{

}
