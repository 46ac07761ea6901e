namespace NorraTia.Application.DTOs.RailCommand.Roles;

/// <summary>
/// Customer health rating used by the CCO (Chief Commercial Officer) Role Layer.
/// </summary>
public enum CcoCustomerHealth
{
    /// <summary>
    /// Ordered from healthiest to worst; Good is the default.
    /// </summary>
    Good,
    Warn,
    Risk
}
