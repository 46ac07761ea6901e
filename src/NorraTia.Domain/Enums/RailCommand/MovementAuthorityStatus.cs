namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Lifecycle status of a movement authority: requested, granted, active while blocks are held, then completed or revoked.
/// </summary>
public enum MovementAuthorityStatus
{
    Requested = 0,
    Granted = 1,
    Active = 2,
    Completed = 3,
    Revoked = 4
}
