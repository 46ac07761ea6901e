/*
 * Catalogs a historical building tied to an optional railroad and location, with dates,
 * construction details, a free-text status and a clamped research score. The setters overwrite
 * fields without validation. IsStanding reads the status text, not the dates.
 */
namespace NorraTia.Domain.Entities.Prototype;

// PROTOTYPE ONLY - Structure/Building catalog
public class PrototypeStructure : NorraTia.SharedKernel.BaseEntity
{
    public string Name { get; private set; } = string.Empty;
    public string? StructureType { get; private set; } // Station, Machine Shop, Signal Tower, Water Tank, etc.
    public Guid? RailroadId { get; private set; }
    public Guid? LocationId { get; private set; }
    public DateTime? BuiltDate { get; private set; }
    public DateTime? DemolishedDate { get; private set; }
    public string? Builder { get; private set; }
    public string? ArchitecturalStyle { get; private set; }
    public string? Dimensions { get; private set; }
    public string? Materials { get; private set; }
    public string? CurrentStatus { get; private set; } // Standing, Demolished, Preserved, etc.
    public string? Description { get; private set; }
    public int ResearchScore { get; private set; }
    public DateTimeOffset? LastResearchedAt { get; private set; }
    public Guid? SourceId { get; private set; }
    public string? DataStatus { get; private set; }

    // Navigation properties
    public PrototypeRailroad? Railroad { get; private set; }
    public PrototypeLocation? Location { get; private set; }

    private PrototypeStructure() { }

    public static PrototypeStructure Create(string name, string? structureType = null, Guid? railroadId = null, Guid? locationId = null)
    {
        return new PrototypeStructure
        {
            Name = name,
            StructureType = structureType,
            RailroadId = railroadId,
            LocationId = locationId,
            ResearchScore = 0
        };
    }

    /// <summary>
    /// The dates are stored as given. Setting a demolition date does not change CurrentStatus.
    /// </summary>
    public void SetDates(DateTime? built, DateTime? demolished)
    {
        BuiltDate = built;
        DemolishedDate = demolished;
    }

    public void SetConstruction(string? builder, string? architecturalStyle, string? dimensions, string? materials)
    {
        Builder = builder;
        ArchitecturalStyle = architecturalStyle;
        Dimensions = dimensions;
        Materials = materials;
    }

    public void SetStatus(string? status)
    {
        CurrentStatus = status;
    }

    public void SetDescription(string? description)
    {
        Description = description;
    }

    /// <summary>
    /// Out-of-range scores are clamped rather than rejected, so 120 is stored as 100. Each call
    /// records the research time.
    /// </summary>
    public void UpdateResearchScore(int score)
    {
        ResearchScore = Math.Clamp(score, 0, 100);
        LastResearchedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Uses exact, case-sensitive matches, so "standing" or null give false. Only "Standing" and
    /// "Preserved" count, whatever DemolishedDate holds.
    /// </summary>
    public bool IsStanding => CurrentStatus == "Standing" || CurrentStatus == "Preserved";
}
