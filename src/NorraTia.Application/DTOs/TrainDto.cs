/*
 * Flattened view of a train for display: identity and owning layout with its name, optional DCC
 * address and system, current block, speed, direction and mode, current schedule and next marker,
 * consist statistics, and audit timestamps.
 */
namespace NorraTia.Application.DTOs;

public class TrainDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public string LayoutName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? TrainType { get; set; }
    public int? DccAddress { get; set; }
    public string? DccSystem { get; set; }

    // Location
    public Guid? CurrentBlockId { get; set; }
    public string? CurrentBlockName { get; set; }
    public int? CurrentSpeed { get; set; }
    public string? Direction { get; set; }
    public string? OperationMode { get; set; }

    // Schedule
    public Guid? CurrentScheduleId { get; set; }
    public string? CurrentScheduleName { get; set; }
    public string? NextMarker { get; set; }

    // Consist Stats
    public decimal? Length { get; set; }
    /// <summary>
    /// Consist statistics are nullable, so a missing value stays distinguishable from zero.
    /// </summary>
    public int? MaxSpeed { get; set; }
    public decimal? BrakeCompensation { get; set; }

    // Meta
    public int ConsistCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
