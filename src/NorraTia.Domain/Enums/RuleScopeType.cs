namespace NorraTia.Domain.Enums;

/// <summary>
/// Scope a rule applies to.
/// </summary>
public enum RuleScopeType
{
    Asset = 0,
    Station = 1,
    ProductionLine = 2,
    Department = 3,
    Facility = 4,
    Tenant = 5
}
