namespace NorraTia.Application.DTOs.OperationsPro;

/// <summary>
/// Type of switching track at a facility.
/// </summary>
public enum OperationsProTrackType
{
    /// <summary>
    /// Unknown is 0, so an unset track type reads as Unknown.
    /// </summary>
    Unknown = 0,
    Spur = 1,
    Yard = 2,
    Interchange = 3,
    Staging = 4
}
