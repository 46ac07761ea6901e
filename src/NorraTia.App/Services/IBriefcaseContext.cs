using System;

namespace NorraTia.App.Services;

/// <summary>The briefcase currently mounted on this workstation, if any.</summary>
public interface IBriefcaseContext
{
    /// <summary>
    /// Pair with Current: a mounted briefcase is read from there.
    /// </summary>
    bool IsMounted { get; }

    /// <summary>
    /// Null when no briefcase is mounted.
    /// </summary>
    BriefcaseInfo? Current { get; }

    event EventHandler? Changed;

    void Mount(BriefcaseInfo briefcase);

    void Clear();
}
