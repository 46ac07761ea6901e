namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of track authority.
/// </summary>
public enum TrackAuthorityType
{

}
