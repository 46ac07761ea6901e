namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Lifecycle status of a track warrant.
/// </summary>
public enum TrackWarrantStatus
{
    Active = 0,
    Cancelled = 1,
    Expired = 2
}
