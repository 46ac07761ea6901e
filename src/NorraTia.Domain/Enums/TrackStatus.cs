namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a yard track.
/// </summary>
public enum TrackStatus
{

}
