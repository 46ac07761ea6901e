namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a learning module.
/// </summary>
public enum ModuleStatus
{
    Completed = 0
}
