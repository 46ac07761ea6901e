using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.RailCommand.CellRendering;

/// <summary>
/// A logical interaction request emitted when the user interacts with a cell.
/// </summary>
public sealed class CellInteractionRequest
{
    /// <summary>
    /// Values are fixed once the object initializer finishes.
    /// </summary>
    public Guid   CellId             { get; init; }
    /// <summary>
    /// Nullable, unlike CellId, so a request may carry no node.
    /// </summary>
    public Guid?  GraphNodeId        { get; init; }
    /// <summary>
    /// Defaults to empty rather than null when the initializer leaves it unset.
    /// </summary>
    public string ElementTypeCode    { get; init; } = string.Empty;
    public SwitchboardBand Band      { get; init; }

    /// <summary>
    /// The interaction type.
    /// </summary>
    public string InteractionType { get; init; } = "";

    /// <summary>
    /// The current position before the interaction.
    /// </summary>
    public string? CurrentPosition   { get; init; }

    /// <summary>
    /// The new position to apply after the interaction.
    /// </summary>
    public string? RequestedPosition { get; init; }
}

/// <summary>
/// A marker to be rendered at a block element's ingress/egress.
/// </summary>
public record BlockMarkerRenderInfo(
    string MarkerType,
    float Position
);
