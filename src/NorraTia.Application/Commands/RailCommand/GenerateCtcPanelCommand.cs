using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Command to create a CTC panel from the current layout.
/// </summary>
public class GenerateCtcPanelCommand : ICommand<GenerateCtcPanelResult>
{
    public Guid LayoutId { get; set; }

    /// <summary>
    /// Explicit style override.
    /// </summary>
    public CtcEraStyle EraStyle { get; set; } = CtcEraStyle.None;

    /// <summary>Display name for the new panel.</summary>
    public string PanelName { get; set; } = "CTC Panel";
}

public class GenerateCtcPanelResult
{
    public Guid PanelId { get; init; }

    /// <summary>
    /// Empty rather than null when there is nothing to report.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
