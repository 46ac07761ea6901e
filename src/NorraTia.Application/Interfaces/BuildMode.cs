namespace NorraTia.Application.Interfaces;

/// <summary>
/// Scoring mode for Improv Builder evaluation. Persisted as int; readers use Enum.IsDefined
/// rehydration check, falling back to Normal on unrecognized values.
/// </summary>
public enum BuildMode
{
    /// <summary>
    /// Normal is 0, which is also the fallback for unrecognized stored values.
    /// </summary>
    Normal = 0,
    Aggressive = 1,
    Conservative = 2,
    Manual = 3,
    Priority = 4,
}
