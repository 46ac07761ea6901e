/*
 * Tracks one selected layout: Select stores its id and name, Clear drops it.
 */
using System;

namespace NorraTia.App.Services;

public interface ICurrentLayoutContext
{
    LayoutSelection? Current { get; }
    bool HasSelection { get; }
    event EventHandler? Changed;
    void Select(Guid layoutId, string layoutName);
    void Clear();
}
