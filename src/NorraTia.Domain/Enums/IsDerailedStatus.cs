namespace NorraTia.Domain.Enums;

/// <summary>
/// Railcar derailment flag as the Railcar Status Update form sets it.
/// </summary>
public enum IsDerailedStatus
{
    No = 0,
    Yes = 1
}
