/*
 * Holds a layout record as it moves between layers. It covers identity, size, theme, operations
 * setup, technology flags, statistics, editor canvas settings and sharing data. It has no logic;
 * only initializers encode rules, such as one level, a "Home" type, a "PaperOps" integration mode,
 * an "era-appropriate" theme policy, operator override on, and remote control and streaming off.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs;

/// <summary>
/// Complete layout DTO with all HO-specific fields.
/// </summary>
public class LayoutDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Scale { get; set; } = string.Empty;
    public string? Theme { get; set; }
    public string? Location { get; set; }
    /// <summary>
    /// Starts at 1, so a new layout counts as one level unless told otherwise.
    /// </summary>
    public int Levels { get; set; } = 1;
    public LayoutStatus Status { get; set; }
    public DateTime? ConstructionStarted { get; set; }
    public DateTime? ConstructionCompleted { get; set; }
    public bool IsPublic { get; set; }
    public string LayoutType { get; set; } = "Home";
    public List<string> Features { get; set; } = new();

    // Physical Dimensions
    public decimal? LengthFeet { get; set; }
    public decimal? WidthFeet { get; set; }
    public decimal? HeightFeet { get; set; }
    /// <summary>
    /// Stored on its own rather than computed from LengthFeet and WidthFeet, so nothing here keeps
    /// the three in step.
    /// </summary>
    public decimal? SquareFeet { get; set; }
    public string? Shape { get; set; }

    // Railroad Theme
    public RailroadEra? PrimaryEra { get; set; }
    public bool IsFreelanced { get; set; }
    public string? PrototypeRailroad { get; set; }
    public string? GeographicRegion { get; set; }

    // Operations Configuration
    public bool SupportsOperations { get; set; }
    public int? MaxTrains { get; set; }
    public int? MaxOperators { get; set; }
    public int? SessionDuration { get; set; }
    public int? ComplexityLevel { get; set; }

    // Technology & Automation
    public bool HasDCC { get; set; }
    public bool HasJMRI { get; set; }
    public bool HasRFIDReaders { get; set; }
    public bool HasCameras { get; set; }
    public bool HasSignalSystem { get; set; }
    public bool AllowVirtualOperations { get; set; }
    /// <summary>
    /// Both start false. StreamUrl is a separate field that these flags do not clear or check.
    /// </summary>
    public bool AllowRemoteControl { get; set; } = false;
    public bool StreamingEnabled { get; set; } = false;
    public string? StreamUrl { get; set; }

    // Statistics
    public int TotalOperationsSessions { get; set; }
    public DateTime? LastSessionDate { get; set; }
    public decimal? AverageSessionRating { get; set; }

    // Operations Preferences
    public string? DefaultEraTheme { get; set; }
    public string? DefaultSignalingSystemCode { get; set; }
    public string? DefaultMeasurementSystem { get; set; }
    public string? DefaultLengthUnit { get; set; }
    /// <summary>
    /// Nullable yet starting at "PaperOps", so it is null only if a caller assigns null.
    /// </summary>
    public string? IntegrationMode { get; set; } = "PaperOps";
    public string SessionThemePolicy { get; set; } = "era-appropriate";
    public bool AllowOperatorThemeOverride { get; set; } = true;
    public string? DispatcherLayout { get; set; }

    // Editor/Designer State
    public int? CanvasWidth { get; set; }
    public int? CanvasHeight { get; set; }
    public int? GridSize { get; set; }
    public bool SnapToGrid { get; set; }

    // Sharing & Marketplace
    public DateTime? SharedAt { get; set; }
    public string? ShareDescription { get; set; }
    public int ForkCount { get; set; }
    /// <summary>
    /// ForkCount and ForkSourceId are independent values; nothing here ties a count to any source.
    /// </summary>
    public Guid? ForkSourceId { get; set; }
    public string? ShareTags { get; set; }
    public string? ThumbnailSvg { get; set; }
    public bool IsFeatured { get; set; }

    // CTC (Centralized Traffic Control) Settings
    public Guid? CtcBreakPointNodeId { get; set; }
    
    // Metadata
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
