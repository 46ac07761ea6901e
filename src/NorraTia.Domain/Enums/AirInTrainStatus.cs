namespace NorraTia.Domain.Enums;

/// <summary>
/// Railcar "air in train" (AIP) flag as the Railcar Status Update form sets it.
/// </summary>
public enum AirInTrainStatus
{
    Yes = 0,
    No = 1,
    Maintenance = 2
}
