namespace NorraTia.Application.Interfaces;

/// <summary>
/// Immutable raw occupancy report from a single input source.
/// No aggregation, no temporal analysis — just the raw event.
/// </summary>
/// <param name="LayoutId">Layout containing the block.</param>
/// <param name="BlockId">Block being reported.</param>
/// <param name="IsOccupied">True = OCC, False = UNOCC.</param>
/// <param name="DetectionAddress">
/// Optional CTC detection module address (0-255).
/// Used for operating mode discrimination (SPEC_08 §5.7).
/// </param>
/// <param name="DetectionSystem">
/// Optional system identifier (e.g., "GCS-3600", "DMNP-256").
/// Used for operating mode discrimination (SPEC_08 §5.2.5).
/// </param>
public sealed record RawOccupancyReport(
    Guid LayoutId,
    string BlockId,
    bool IsOccupied,
    int? DetectionAddress = null,
    string? DetectionSystem = null);
