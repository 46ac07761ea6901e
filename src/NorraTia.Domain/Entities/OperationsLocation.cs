/*
 * Models a tenant-scoped place on a layout where trains work, holding its descriptive details,
 * capacity, running car count, facility flags and optional links to a subdivision, graph node and
 * source cell. Instances come only from Create, which checks the organization, layout and name
 * before stamping CreatedAt. After that, each change goes through a method that sets its related
 * fields together and stamps UpdatedAt. The car count is a plain counter moved by
 * IncrementCarCount, DecrementCarCount and ResetCarCount, and no method here compares it with
 * TotalCarCapacity.
 */
namespace NorraTia.Domain.Entities;

using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

/// <summary>
/// Operations location for train movement (yards, junctions, stations)
/// </summary>
public class OperationsLocation : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Publicly settable, unlike the other properties, so the tenant can be assigned from outside
    /// after construction.
    /// </summary>
    public Guid OrganizationId { get; set; }

    // Foreign key
    public Guid LayoutId { get; private set; }

    // Navigation properties
    public virtual Layout Layout { get; private set; } = null!;

    // Location Details
    public string Name { get; private set; } = string.Empty;

    public OperationsLocationType LocationType { get; private set; }

    /// <summary>
    /// FK to RailroadSubdivision
    /// </summary>
    public Guid? SubdivisionId { get; private set; }

    /// <summary>
    /// FK to GraphNode
    /// </summary>
    public Guid? GraphNodeId { get; private set; }

    /// <summary>
    /// Reference to the LayoutCell that this location was created from (for tree editor migration)
    /// </summary>
    public Guid? SourceCellId { get; private set; }

    /// <summary>
    /// No method here sets this reference; Create, UpdateDetails and SetSubdivision change only
    /// SubdivisionId.
    /// </summary>
    public virtual RailroadSubdivision? SubdivisionEntity { get; private set; }

    public string? Division { get; private set; }

    public decimal? MilePost { get; private set; }

    public string? OperatingHours { get; private set; }

    // Capacity
    public int TrackCount { get; private set; }

    public int TotalCarCapacity { get; private set; }

    /// <summary>
    /// Starts at zero and stays at or above zero because DecrementCarCount stops at zero, but
    /// nothing here sets an upper bound.
    /// </summary>
    public int CurrentCarCount { get; private set; }

    // Features
    public bool IsInterchange { get; private set; }

    /// <summary>
    /// Kept only while IsInterchange is true; SetInterchange clears it otherwise.
    /// </summary>
    public string? InterchangeRailroad { get; private set; }

    public bool HasCarShop { get; private set; }

    public bool HasEngineService { get; private set; }

    public bool HasCrewChange { get; private set; }

    public string? Notes { get; private set; }

    // Location on layout
    public double? Latitude { get; private set; }

    public double? Longitude { get; private set; }

    // Navigation collections
    public virtual ICollection<OperationsTrack> Tracks { get; private set; } = new List<OperationsTrack>();

    public virtual ICollection<LayoutIndustry> Industries { get; private set; } = new List<LayoutIndustry>();

    /// <summary>
    /// Private parameterless constructor, so outside code builds instances only through Create.
    /// </summary>
    private OperationsLocation() { }

    public static OperationsLocation Create(
        Guid organizationId,
        Guid layoutId,
        string name,
        OperationsLocationType locationType,
        string? division = null,
        Guid? subdivisionId = null)
    {
        // Validation runs before construction, so a blank name or an empty organization or layout
        // ID throws and no instance is made.
        Validate(organizationId, layoutId, name);

        return new OperationsLocation
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Name = name,
            LocationType = locationType,
            Division = division,
            SubdivisionId = subdivisionId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Replaces every descriptive field at once, so passing null clears a nullable field. Only the
    /// name is checked, and the organization and layout cannot change through this method.
    /// </summary>
    public void UpdateDetails(
        string name,
        OperationsLocationType locationType,
        string? division,
        Guid? subdivisionId,
        decimal? milePost,
        string? operatingHours,
        string? notes)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Location name is required", nameof(name));

        Name = name;
        LocationType = locationType;
        Division = division;
        SubdivisionId = subdivisionId;
        MilePost = milePost;
        OperatingHours = operatingHours;
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Both values must be zero or more, and zero is accepted. They are stored as given, with no
    /// check against Tracks or CurrentCarCount.
    /// </summary>
    public void UpdateCapacity(int trackCount, int totalCarCapacity)
    {
        if (trackCount < 0)
            throw new ArgumentException("Track count cannot be negative", nameof(trackCount));
        if (totalCarCapacity < 0)
            throw new ArgumentException("Total car capacity cannot be negative", nameof(totalCarCapacity));

        TrackCount = trackCount;
        TotalCarCapacity = totalCarCapacity;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementCarCount()
    {
        CurrentCarCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void DecrementCarCount()
    {
        // Floors at zero: at 0 the count stays 0, but UpdatedAt is still stamped.
        if (CurrentCarCount > 0)
            CurrentCarCount--;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetInterchange(bool isInterchange, string? interchangeRailroad)
    {
        IsInterchange = isInterchange;
        // Passing false together with a railroad name still stores null, so a railroad name never
        // outlives the flag.
        InterchangeRailroad = isInterchange ? interchangeRailroad : null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateFacilities(bool hasCarShop, bool hasEngineService, bool hasCrewChange)
    {
        HasCarShop = hasCarShop;
        HasEngineService = hasEngineService;
        HasCrewChange = hasCrewChange;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateCoordinates(double? latitude, double? longitude)
    {
        Latitude = latitude;
        Longitude = longitude;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSubdivision(Guid? subdivisionId)
    {
        // Changes only the subdivision link and leaves Division untouched; UpdateDetails sets
        // both.
        SubdivisionId = subdivisionId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetGraphNode(Guid? graphNodeId)
    {
        GraphNodeId = graphNodeId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSourceCell(Guid? sourceCellId)
    {
        SourceCellId = sourceCellId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ResetCarCount()
    {
        CurrentCarCount = 0;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Checks run in order: organization, then layout, then name. With several bad arguments, the
    /// exception names the first one that fails.
    /// </summary>
    private static void Validate(Guid organizationId, Guid layoutId, string name)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (layoutId == Guid.Empty)
            throw new ArgumentException("Layout ID is required", nameof(layoutId));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Location name is required", nameof(name));
    }
}
