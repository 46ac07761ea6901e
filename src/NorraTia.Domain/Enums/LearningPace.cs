namespace NorraTia.Domain.Enums;

/// <summary>
/// Enum representing user learning pace preference.
/// </summary>
public enum LearningPace
{
    /// <summary>
    /// Values run from fastest to most thorough pace.
    /// </summary>
    Quick = 0,
    Moderate = 1,
    Thorough = 2
}
