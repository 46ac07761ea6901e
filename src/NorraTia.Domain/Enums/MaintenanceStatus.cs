using System.ComponentModel.DataAnnotations;

namespace NorraTia.Domain.Enums;

/// <summary>
/// Classifies the lifecycle state of a mechanical servicing, repair, or restoration ticket.
/// </summary>
public enum MaintenanceStatus
{
    /// <summary>
    /// Service ticket is logged and waiting for shop bay scheduling.
    /// </summary>
    [Display(Name = "Scheduled")]
    Scheduled = 0,

    /// <summary>
    /// Rolling stock is currently undergoing active mechanical service or repair.
    /// </summary>
    [Display(Name = "In Progress")]
    InProgress = 1,

    /// <summary>
    /// Repairs are functionally complete and unit is returned to ready inventory.
    /// </summary>
    [Display(Name = "Completed")]
    Completed = 2,

    /// <summary>
    /// Work order was cancelled before parts were procured or work commenced.
    /// </summary>
    [Display(Name = "Cancelled")]
    Cancelled = 3,
    Draft = 4,
    Skipped = 5
}
