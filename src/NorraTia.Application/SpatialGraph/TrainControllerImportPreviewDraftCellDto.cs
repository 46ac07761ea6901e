/*
 * Describes one draft cell placed at a grid line and column, with its binding, orientation, span
 * and confidence values.
 */
namespace NorraTia.Application.SpatialGraph;

public sealed record TrainControllerImportPreviewDraftCellDto
{
    public string? SourceDetailId { get; init; }
    public string? SwitchboardName { get; init; }
    public string? ObjectType { get; init; }
    public int Line { get; init; }
    public int Column { get; init; }
    /// <summary>
    /// Status and OrientationStatus are required, so every object initializer must set them; the
    /// other fields may stay null or default.
    /// </summary>
    public required string Status { get; init; }
    public string? ElementTypeCode { get; init; }
    public string? Name { get; init; }
    public int? DccAddress { get; init; }
    public int? ConnectionIndex { get; init; }
    public string? ConnectionName { get; init; }
    public int? ProtocolAddress { get; init; }
    public string? BindingSource { get; init; }
    public byte Orientation { get; init; }
    public string? OrientationName { get; init; }
    /// <summary>
    /// Span defaults to a single cell in each direction when an initializer leaves it unset.
    /// </summary>
    public int SpanWidth { get; init; } = 1;
    public int SpanHeight { get; init; } = 1;
    public string? ConfigJsonCandidate { get; init; }
    public required string OrientationStatus { get; init; }
    public double OrientationConfidence { get; init; }
    public string? RailStatus { get; init; }
    public string? RailSource { get; init; }
    public string? JoinStatus { get; init; }
    public double Confidence { get; init; }
}
