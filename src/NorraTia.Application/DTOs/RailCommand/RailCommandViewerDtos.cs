/*
 * Viewer-facing summaries of a layout and a piece of rolling stock, plus a holder for a photo's
 * raw bytes with its content type. The layout DTO exposes counts and presence flags rather than
 * the nodes, edges or rules themselves.
 */
namespace NorraTia.Application.DTOs.RailCommand;

public sealed class RcLayoutDto
{
    public Guid Id { get; init; }
    public required string Name { get; init; }
    public required string Scale { get; init; }
    public int NodeCount { get; init; }
    public int EdgeCount { get; init; }
    public int PowerDistrictCount { get; init; }
    public bool HasSignalingRules { get; init; }
    public bool HasHardwareMap { get; init; }
    public bool HasAutomation { get; init; }
}

public sealed class RcRollingStockDto
{
    public Guid Id { get; init; }
    public required string Name { get; init; }
    public required string RoadName { get; init; }
    public required string RoadNumber { get; init; }
    public int DccAddress { get; init; }

    public required string RollingStockType { get; init; }
    public required string Scale { get; init; }

    public string? DecoderFamily { get; init; }
    public string? DecoderModel { get; init; }

    public decimal OdometerMiles { get; init; }

    public bool HasSpeedProfile { get; init; }
    /// <summary>
    /// Only says whether a photo exists; the bytes are returned separately through
    /// RollingStockPhotoResult.
    /// </summary>
    public bool HasPhoto { get; init; }
    public Guid? ActiveConsistId { get; init; }
}

public sealed class RollingStockPhotoResult
{
    /// <summary>
    /// The property is init-only, but the byte array it refers to can still be modified in place.
    /// </summary>
    public required byte[] Data { get; init; }
    public required string ContentType { get; init; }
}
