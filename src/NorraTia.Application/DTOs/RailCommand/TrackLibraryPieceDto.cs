/*
 * Describes one catalog track piece: required identifying text such as manufacturer, scale and
 * part number, plus optional decimal geometry figures left null when not given.
 */
namespace NorraTia.Application.DTOs.RailCommand;

public sealed class TrackLibraryPieceDto
{
    public Guid Id { get; init; }
    public required string Code { get; init; }
    public required string Manufacturer { get; init; }
    public required string ProductLine { get; init; }
    public required string Scale { get; init; }
    public required string PartNumber { get; init; }
    public required string DisplayName { get; init; }
    public required string PieceType { get; init; }
    public decimal? OverallLengthMm { get; init; }
    public decimal? RadiusMm { get; init; }
    public decimal? ArcAngleDeg { get; init; }
    public decimal? FrogNumber { get; init; }
    public decimal? DivergingRadiusMm { get; init; }
    /// <summary>
    /// A plain int, so it is zero when not set.
    /// </summary>
    public int EndpointCount { get; init; }
    public string? GeometryJson { get; init; }
    public string? SvgPreview { get; init; }
}
