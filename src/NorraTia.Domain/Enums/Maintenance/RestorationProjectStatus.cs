namespace NorraTia.Domain.Enums.Maintenance;

/// <summary>
/// Status of a restoration project.
/// </summary>
public enum RestorationProjectStatus
{
    Planning = 0,
    Completed = 1,
    InProgress = 2
}
