namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Role a commodity plays in production.
/// </summary>
public enum ProductionRole
{

}
