namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Category of an engineering capital program.
/// </summary>
public enum CapitalProgramCategory
{

}
