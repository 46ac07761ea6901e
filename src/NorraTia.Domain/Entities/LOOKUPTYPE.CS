using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Defines a category of lookup values
/// Examples: RollingStockType, RollingStockStatus, MaintenanceType, etc.
/// </summary>
public class LookupType : BaseEntity
{
    /// <summary>
    /// Unique code for this lookup type
    /// Examples: "RollingStockType", "RollingStockStatus", "MaintenanceType"
    /// </summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Display name for this lookup type
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Description of what this lookup type is used for
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Is this lookup type currently active/visible?
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Display order when showing lookup types in admin interface
    /// </summary>
    public int DisplayOrder { get; set; }

    /// <summary>
    /// Can users edit this lookup type (add/edit/delete values)?
    /// True = user-editable (add Billet Wood) | False = system only
    /// </summary>
    public bool IsUserEditable { get; set; } = true;

    // Navigation properties
    public virtual ICollection<LookupValue> Values { get; set; } = new List<LookupValue>();
}
