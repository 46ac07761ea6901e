namespace NorraTia.Domain.Enums;

/// <summary>
/// Railcar "ready to pull" (RTP) flag as the Railcar Status Update form sets it.
/// </summary>
public enum ReadyToPullStatus
{
    Yes = 0,
    No = 1,
    Maintenance = 2
}
