namespace NorraTia.Domain.Enums;

/// <summary>
/// Persona a training path is written for.
/// </summary>
public enum TrainingPersona
{
    Unknown = 0,
    PlantManager = 1
}
