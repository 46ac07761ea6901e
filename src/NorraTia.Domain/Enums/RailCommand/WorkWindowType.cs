namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of work window.
/// </summary>
public enum WorkWindowType
{

}
