namespace NorraTia.Domain.Enums.Maintenance;

/// <summary>
/// Phase of a restoration project.
/// </summary>
public enum RestorationPhase
{
    Assessment = 0
}
