using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.RailCommand;

/// <summary>
/// One row of the decoder overview. String members default to empty rather than null, so only the
/// nullable ones need null checks.
/// </summary>
public record DecoderToolsItemDto
{
    public Guid Id { get; init; }
    public string RoadName { get; init; } = "";
    public string RoadNumber { get; init; } = "";
    public string ReportingMark { get; init; } = "";
    public string Name { get; init; } = "";
    public RollingStockType Type { get; init; }
    /// <summary>
    /// Kept as text and nullable; a null address is what the overview counts as without address.
    /// </summary>
    public string? DccAddress { get; init; }
    public string? DecoderManufacturer { get; init; }
    public string? DecoderModel { get; init; }
    public string? DecoderFamily { get; init; }
    public string? DecoderComment { get; init; }
    public string? SpeedStepMode { get; init; }
    public string? WheelArrangement { get; init; }
    public string? Manufacturer { get; init; }
    /// <summary>
    /// Set per item, so every locomotive sharing an address carries the flag.
    /// </summary>
    public bool HasDuplicateAddress { get; init; }
}

/// <summary>
/// Totals describing the whole overview alongside its rows.
/// </summary>
public record DecoderToolsResultDto
{
    /// <summary>
    /// Starts as an empty list, so consumers can enumerate it without a null check.
    /// </summary>
    public List<DecoderToolsItemDto> Items { get; init; } = new();
    public int TotalDcc { get; init; }
    public int WithoutAddress { get; init; }
    public int UniqueAddresses { get; init; }
    public int DuplicateAddresses { get; init; }
}
