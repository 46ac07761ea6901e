namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// How production output varies between cycles.
/// </summary>
public enum ProductionVariation
{

}
