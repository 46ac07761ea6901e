namespace NorraTia.Domain.Enums;

/// <summary>
/// Type of a finding from vision analysis.
/// </summary>
public enum VisionFindingType
{
    Feature = 0,
    Defect = 1,
    SpecialFeature = 2
}
