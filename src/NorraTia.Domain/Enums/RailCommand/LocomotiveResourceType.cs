namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Resource a locomotive consumes.
/// </summary>
public enum LocomotiveResourceType
{

}
