namespace NorraTia.Application.DTOs.RailCommand;

/// <summary>
/// Editor rendering options for the segmented SVG switchboard. The segmented
/// renderer tiles its passes across multiple panel SVGs, so it needs the
/// instance cell size rather than assuming the default grid scale.
/// </summary>
public record SwitchboardRenderOptions
{
    /// <summary>Grid instance size in pixels. Defaults to the editor's 24px.</summary>
    public int CellSize { get; init; } = 24;
    /// <summary>
    /// Record with init-only properties, so callers vary options with a with-expression instead of
    /// mutating a shared instance.
    /// </summary>
    public bool ShowLabels { get; init; } = true;

    /// <summary>Draws the shared panel grid in the base SVG (default false).</summary>
    public bool ShowGrid { get; init; }

    /// <summary>Default false = hide: paint the cells that render
    /// nothing — empty placeholders and planning-only elements (ghost track) —
    /// that otherwise stay invisible, which hides any span or message drawn
    /// across them. It is a rendering flag, not an access control.</summary>
    public bool ShowNonVisualCells { get; init; }
}
