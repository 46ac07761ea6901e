/*
 * Describes one rolling stock entry in a kit, holding both the kit id and the stock id plus copied
 * display fields such as name, reporting mark and road number.
 */
using System;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Kits;

public class KitItemDto
{
    public Guid Id { get; set; }
    public Guid KitId { get; set; }
    public Guid RollingStockId { get; set; }
    public string RollingStockName { get; set; } = string.Empty;
    public string? ReportingMark { get; set; }
    public string? RoadNumber { get; set; }
    public string? RoadName { get; set; }
    public RollingStockType RollingStockType { get; set; }
    public bool IsInstalled { get; set; }
    /// <summary>
    /// InstalledAt is nullable and can stay unset, while AddedAt is not nullable and holds
    /// DateTime.MinValue if never assigned.
    /// </summary>
    public DateTime? InstalledAt { get; set; }
    public DateTime AddedAt { get; set; }
}
