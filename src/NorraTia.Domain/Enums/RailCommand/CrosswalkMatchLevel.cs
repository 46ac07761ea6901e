namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// How closely two commodity codes in a crosswalk match.
/// </summary>
public enum CrosswalkMatchLevel
{

}
