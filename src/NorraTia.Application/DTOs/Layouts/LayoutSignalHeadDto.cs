/*
 * Describes one signal head with its type, current and default aspect, per-aspect addresses and
 * canvas placement. A new head starts Dark with Red as its default aspect.
 */
using System;

namespace NorraTia.Application.DTOs.Layouts;

public class LayoutSignalHeadDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public string SystemName { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string? Comment { get; set; }
    public string SignalType { get; set; } = "Single";
    public string CurrentAspect { get; set; } = "Dark";
    public string DefaultAspect { get; set; } = "Red";
    
    /// <summary>
    /// Each aspect has its own optional address string, so an aspect left null has no address in
    /// this record.
    /// </summary>
    public string? GreenAddress { get; set; }
    public string? YellowAddress { get; set; }
    public string? RedAddress { get; set; }
    public string? FlashYellowAddress { get; set; }
    public string? FlashGreenAddress { get; set; }
    public string? DarkAddress { get; set; }
    public string? LunarAddress { get; set; }
    
    public decimal? X { get; set; }
    public decimal? Y { get; set; }
    /// <summary>
    /// Rotation, like X and Y, is nullable and carries no unit in this type.
    /// </summary>
    public decimal? Rotation { get; set; }
    public string? JmriImportId { get; set; }
    public string? Metadata { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
