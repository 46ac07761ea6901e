namespace NorraTia.Domain.Enums;

/// <summary>
/// Enum representing user learning style preferences.
/// </summary>
public enum LearningStyle
{
    /// <summary>
    /// Mixed is last at 4, so a single style can be added only before it by renumbering.
    /// </summary>
    Visual = 0,
    Reading = 1,
    Interactive = 2,
    Video = 3,
    Mixed = 4
}
