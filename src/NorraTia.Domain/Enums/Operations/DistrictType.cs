namespace NorraTia.Domain.Enums.Operations;

/// <summary>
/// Type of an operations district.
/// </summary>
public enum DistrictType
{
    General = 0,
    Revenue = 1
}
