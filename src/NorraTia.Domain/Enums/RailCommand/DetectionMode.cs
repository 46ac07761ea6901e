namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// How train presence is detected for a movement authority.
/// </summary>
public enum DetectionMode
{

}
