/*
 * Holds one restoration project of a piece of equipment as plain properties: dates, four money
 * totals, scope and progress text, and its photos as a nested list of RestorationPhotoDto. No
 * member computes anything, so totals such as ActualCost are whatever the code that fills it
 * supplies.
 */
namespace NorraTia.Application.DTOs.Maintenance;

/// <summary>
/// A restoration project of one piece of equipment, with its funding and photos.
/// </summary>
public class RestorationProjectDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid EquipmentId { get; set; }
    public string? EquipmentName { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string CurrentPhase { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime? EstimatedCompletionDate { get; set; }
    public DateTime? ActualCompletionDate { get; set; }
    public decimal EstimatedCost { get; set; }
    public decimal ActualCost { get; set; }
    public decimal DonationsReceived { get; set; }
    public decimal GrantsReceived { get; set; }
    public Guid ProjectManagerId { get; set; }
    public string ScopeOfWork { get; set; } = string.Empty;
    public string? ProgressNotes { get; set; }
    /// <summary>
    /// Milestones arrive as a single nullable string, and this class never parses or checks it.
    /// </summary>
    public string? MilestonesJson { get; set; }
    public List<RestorationPhotoDto> Photos { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
