/*
 * Shapes one train for listing, with consist totals and a preview list of consist items, each
 * flagged as locomotive or not.
 */
namespace NorraTia.Application.DTOs.RailCommand;

using NorraTia.Domain.Enums;

public record TrainListItemDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public string? Symbol { get; init; }
    public string? Description { get; init; }
    public string? TrainType { get; init; }
    public int? DccAddress { get; init; }
    public string? Era { get; init; }
    public string? Notes { get; init; }
    /// <summary>
    /// These three counts are stored apart from ConsistItems, so nothing here keeps them equal to
    /// its contents.
    /// </summary>
    public int ConsistCount { get; init; }
    public int LocoCount { get; init; }
    public int CarCount { get; init; }
    public List<ConsistPreviewItemDto> ConsistItems { get; init; } = new();
    public DateTime CreatedAt { get; init; }
}

public record ConsistPreviewItemDto
{
    public bool IsLocomotive { get; init; }
    public RollingStockType Type { get; init; }
    public string RoadName { get; init; } = "";
    public string RoadNumber { get; init; } = "";
}
