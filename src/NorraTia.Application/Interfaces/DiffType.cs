namespace NorraTia.Application.Interfaces;

/// <summary>
/// Type of difference.
/// </summary>
public enum DiffType
{
    /// <summary>Value changed.</summary>
    Changed = 0,

    /// <summary>Added in second version.</summary>
    AddedInSecond = 1,

    /// <summary>Removed in second version.</summary>
    RemovedInSecond = 2,

    /// <summary>Type changed.</summary>
    TypeChanged = 3
}
