/*
 * Holds the outcome of one equipment research request as an immutable record: a success flag and
 * error message, identification and spec fields, history, preservation, model and citation data.
 * Every property has an init-only setter, so a result is filled in once through an object
 * initializer, and any later change needs a `with` copy. The two static factories build failed
 * results that leave all data fields unset.
 */
namespace NorraTia.Application.Services.PrototypeResearch;

public record GrokEquipmentResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }

    // Prototype research fields (for models/replicas)
    public string? PrototypeMatchConfidence { get; init; }
    public string? PrototypeMatchNotes { get; init; }
    public bool? IsModelOnly { get; init; }

    // Identification
    public string? ReportingMark { get; init; }
    public string? RoadNumber { get; init; }
    public string? RailroadName { get; init; }
    public string? RailroadFullName { get; init; }

    // Basic specs
    public string? EquipmentType { get; init; }
    public string? EquipmentSubType { get; init; }
    public string? CarClass { get; init; }
    public string? Builder { get; init; }
    public string? BuilderWorksNumber { get; init; }
    public string? BuildDate { get; init; }
    public int? YearBuilt { get; init; }
    public string? Dimensions { get; init; }
    public string? Capacity { get; init; }
    public string? PowerOutput { get; init; }
    public string? OtherSpecs { get; init; }

    // Comprehensive history
    public List<GrokTimelineEvent> HistoryTimeline { get; init; } = [];
    public List<GrokOwnershipRecord> OwnershipHistory { get; init; } = [];
    public List<GrokLiveryRecord> LiveryChanges { get; init; } = [];
    public List<GrokVisualMedia> VisualMedia { get; init; } = [];

    // Preservation & Disposition
    public string? Disposition { get; init; } // Active, Retired, Scrapped
    public bool? IsPreserved { get; init; }
    public string? PreservationLocation { get; init; }
    public string? MuseumName { get; init; }
    public string? PreservationCondition { get; init; }
    public string? Accessibility { get; init; } // Public access status

    // Fleet context
    public string? LastStatusUpdate { get; init; } // Date of last known status
    public string? FleetRole { get; init; } // What class car/locomotive served
    public string? EconomicImpact { get; init; } // How the equipment influenced the railroad

    // Related equipment for context
    public List<string> RelatedEquipment { get; init; } = [];

    // Historical significance
    public string? HistoricalNotes { get; init; }
    public string? ServiceHistory { get; init; }

    // Model-specific fields (for model-only research)
    public List<GrokModelVersion> ModelVersions { get; init; } = [];
    public string? ModelManufacturer { get; init; }
    public string? ModelProductionEra { get; init; }
    public string? CollectorValue { get; init; }
    public List<GrokCustomizationSuggestion> CustomizationSuggestions { get; init; } = [];

    // Metadata
    public List<string> Citations { get; init; } = [];
    /// <summary>
    /// SourcesUsed is a separate count; nothing here ties it to Citations.Count.
    /// </summary>
    public int SourcesUsed { get; init; }
    public TimeSpan ResearchDuration { get; init; }

    /// <summary>
    /// Builds a failed result that keeps the requested mark and number, so the caller can tell
    /// which lookup came back empty. Every other field stays null, zero or an empty list, including
    /// a zero ResearchDuration.
    /// </summary>
    public static GrokEquipmentResult NotFound(string mark, string number) => new()
    {
        Success = false,
        ReportingMark = mark,
        RoadNumber = number,
        ErrorMessage = "No information found"
    };

    /// <summary>
    /// Unlike NotFound, this carries no reporting mark or road number, only the given message.
    /// </summary>
    public static GrokEquipmentResult Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };
}
