using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.RailCommand;

/// <summary>
/// The organisation's rolling stock with their DCC addresses and decoders, and counts of
/// addresses missing, distinct and shared.
/// </summary>
public sealed record DecoderToolsResultDto
{
    public List<DecoderToolsItemDto> Items { get; init; } = new();
    public int TotalDcc { get; init; }
    public int WithoutAddress { get; init; }
    public int UniqueAddresses { get; init; }
    public int DuplicateAddresses { get; init; }
}

/// <summary>
/// One rolling stock item with its decoder; HasDuplicateAddress marks every item sharing its
/// DCC address with another.
/// </summary>
public sealed record DecoderToolsItemDto
{
    public Guid Id { get; init; }
    public string RoadName { get; init; } = string.Empty;
    public string RoadNumber { get; init; } = string.Empty;
    public string ReportingMark { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public RollingStockType Type { get; init; }
    public string? DccAddress { get; init; }
    public string? DecoderManufacturer { get; init; }
    public string? DecoderModel { get; init; }
    public string? DecoderFamily { get; init; }
    public string? DecoderComment { get; init; }
    public string? SpeedStepMode { get; init; }
    public string? WheelArrangement { get; init; }
    public string? Manufacturer { get; init; }
    public bool HasDuplicateAddress { get; init; }
}
