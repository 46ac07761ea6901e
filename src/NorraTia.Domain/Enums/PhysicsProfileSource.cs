namespace NorraTia.Domain.Enums;

/// <summary>
/// Where the values of a physics profile came from.
/// </summary>
public enum PhysicsProfileSource
{
    ClassDefault = 0,
    DerivedFromDetailedData = 1,
    UserOverridden = 2
}
