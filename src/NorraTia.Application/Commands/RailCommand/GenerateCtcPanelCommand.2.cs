using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Generates a CTC control panel (a read/writable view over an existing routing graph,
/// per the Phase 9e docs) from a layout&apos;s node/edge structure — proper turnout symbols
/// (interlocking), track segments, signals, and DCC address wiring — instead of building
/// the panel by hand in the designer. Additional to, not a replacement for,
/// <see cref="ImportJmriToGraphCommand"/>&apos;s JMRI-sourced import path.
/// </summary>
public class GenerateCtcPanelCommand : ICommand<GenerateCtcPanelResult>
{
    /// <summary>
    /// Must name a live layout in the caller's organization, or the handler throws before creating
    /// anything.
    /// </summary>
    public Guid LayoutId { get; set; }

    /// <summary>Display name for the resulting panel.</summary>
    public required string PanelName { get; set; }

    /// <summary>
    /// Passed to the generator unchanged; no other value is checked here.
    /// </summary>
    public string EraStyle { get; set; } = "ModernPower";
}

/// <summary>
/// PanelId is the new panel, which already holds every generated cell once this is returned.
/// </summary>
public class GenerateCtcPanelResult
{
    public Guid PanelId { get; set; }

    /// <summary>
    /// Anything the generator couldn&apos;t/didn&apos;t map cleanly (no module in the default
    /// catalog for a specialized node/edge combination, an unrecognized element type, ...)
    /// that the user can fine-tune in the panel editor afterward — surfaced to the caller
    /// rather than silently dropped.
    /// </summary>
    public List<string> Warnings { get; set; } = new();
}
