namespace NorraTia.Application.Interfaces;

/// <summary>
/// Type of text difference.
/// </summary>
public enum DiffLineType
{
    /// <summary>Unchanged line.</summary>
    Unchanged = 0,

    /// <summary>Line added.</summary>
    Added = 1,

    /// <summary>Line removed.</summary>
    Removed = 2,

    /// <summary>Line modified.</summary>
    Modified = 3
}
