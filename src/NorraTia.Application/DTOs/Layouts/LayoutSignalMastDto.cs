/*
 * Describes a signal mast with its signaling system, mast type and aspects, and refers to its
 * signal heads by id. Current and default aspect both start at Stop.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Application.DTOs.Layouts;

public class LayoutSignalMastDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public string SystemName { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string? Comment { get; set; }
    public string SignalingSystem { get; set; } = string.Empty;
    public string MastType { get; set; } = string.Empty;
    public string CurrentAspect { get; set; } = "Stop";
    public string DefaultAspect { get; set; } = "Stop";
    /// <summary>
    /// AvailableAspects is a single nullable string, not a list, and its format is not defined
    /// here.
    /// </summary>
    public string? AvailableAspects { get; set; }
    /// <summary>
    /// Heads are referenced by id only, and the list starts empty.
    /// </summary>
    public List<Guid> SignalHeadIds { get; set; } = new();
    public decimal? X { get; set; }
    public decimal? Y { get; set; }
    public decimal? Rotation { get; set; }
    public string? JmriImportId { get; set; }
    public string? Metadata { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
