using System.ComponentModel.DataAnnotations;

namespace NorraTia.Domain.Enums;

/// <summary>
/// Categorizes what a kit represents.
/// </summary>
public enum KitType
{
    /// <summary>
    /// A train makeup (locomotives, rolling stock, caboose) assembled together.
    /// </summary>
    [Display(Name = "Consist")]
    Consist = 0,

    /// <summary>
    /// A collection of related rolling stock bundled together.
    /// </summary>
    [Display(Name = "Train Set")]
    TrainSet = 1,

    /// <summary>
    /// A group of components assigned to a larger assembly project or a "kit bash" project.
    /// </summary>
    [Display(Name = "Kit Bash / Project")]
    Project = 2,

    /// <summary>
    /// A collection of maintenance supplies and tools for layout upkeep.
    /// </summary>
    [Display(Name = "Maintenance Bundle")]
    MaintenanceBundle = 3,

    /// <summary>
    /// Loadable payload, structures, or secondary details and accessories.
    /// </summary>
    [Display(Name = "Accessory Bundle")]
    AccessoryBundle = 4,

    /// <summary>
    /// User-defined custom grouping.
    /// </summary>
    [Display(Name = "Custom Grouping")]
    Custom = 99
}

/// <summary>
/// Assembly progress of a kit.
/// </summary>
public enum KitAssemblyStatus
{
    /// <summary>
    /// Display names give the labels shown. The values follow assembly progress from NotStarted to
    /// Archived, so numeric comparison tracks progress.
    /// </summary>
    [Display(Name = "Not Started")]
    NotStarted = 0,

    [Display(Name = "In Progress")]
    InProgress = 1,

    [Display(Name = "Complete")]
    Complete = 2,

    [Display(Name = "Archived")]
    Archived = 3
}

/// <summary>
/// Role a component plays within a kit.
/// </summary>
public enum KitComponentRole
{
    /// <summary>
    /// Display names give the labels shown. Other is 99, so new roles can take 5 and above without
    /// moving it.
    /// </summary>
    [Display(Name = "Primary Asset")]
    Primary = 0,

    [Display(Name = "Supporting Asset")]
    Supporting = 1,

    [Display(Name = "Accessory")]
    Accessory = 2,

    [Display(Name = "Documentation")]
    Documentation = 3,

    [Display(Name = "Packaging")]
    Packaging = 4,

    [Display(Name = "Other")]
    Other = 99
}
