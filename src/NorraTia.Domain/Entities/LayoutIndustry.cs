using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Layout Industry - where industries are located along track
/// </summary>
public class LayoutIndustry : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;
    /// <summary>
    /// The new modifier hides an inherited Name member; code that reads Name through the base type
    /// gets the base value, not this one.
    /// </summary>
    public new string Name { get; private set; } = string.Empty;
    public string IndustryType { get; private set; } = string.Empty; // Grain, Fuel, Agriculture, etc.
    public int SpotCapacity { get; private set; } = 1;
    public bool IsActive { get; private set; } = true;

    public int? SpottingCapacity { get; private set; }      // Railroad industrial capacity (max cars industry can hold)
    public int CurrentCarCount { get; private set; }        // Current cars spotted at this industry
    public string? TrackDesignation { get; private set; }   // Which track/spur this spot is on (e.g., "Track A", "Spur 2")
    public decimal? MaxCarLength { get; private set; }      // Maximum car length this spot can accommodate (feet)
    public string? AcceptedCargoTypes { get; private set; } // JSON array of accepted commodities/cargo types

    public string? OperatingNotes { get; private set; }
    public string? ProducedCargoTypes { get; private set; }     // JSON array of produced cargo types
    public decimal? DailyProductionTons { get; private set; }
    public int? DailyProductionCars { get; private set; }
    public decimal? DailyConsumptionTons { get; private set; }
    public int? DailyConsumptionCars { get; private set; }
    public int? TypicalDwellTimeHours { get; private set; }     // Estimated hours a car sits at this industry
    public int? CarsPerWeek { get; private set; }
    public int TotalCarsDelivered { get; private set; }
    public int TotalCarsPickedUp { get; private set; }
    public string? Metadata { get; private set; }

    // Optional link to an economy industry record. Null = not anchored.
    public Guid? AnchorEconomyIndustryId { get; private set; }

    // Block this spot sits within. Null when not set.
    public Guid? BlockId { get; private set; }

    // Track cell this spot is paired with. Null for unpaired entries.
    public Guid? SourceCellId { get; private set; }

    /// <summary>
    /// Private so that instances come only from Create; the object initializer there can set the
    /// private setters because it runs inside the class.
    /// </summary>
    private LayoutIndustry() { } // EF Core

    /// <summary>
    /// Layout and organization ids are not checked for Guid.Empty here, unlike the JMRI entity
    /// factories. Capacity must be 1 or more.
    /// </summary>
    public static LayoutIndustry Create(Guid layoutId, Guid organizationId, string name, string industryType, int spotCapacity = 1)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Industry name is required", nameof(name));
        if (string.IsNullOrWhiteSpace(industryType))
            throw new ArgumentException("Industry type is required", nameof(industryType));
        if (spotCapacity < 1)
            throw new ArgumentException("Spot capacity must be at least 1", nameof(spotCapacity));

        return new LayoutIndustry
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            Name = name,
            IndustryType = industryType,
            SpotCapacity = spotCapacity,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Unlike Create, nothing here is validated, so a blank name or a spot capacity below 1 can be
    /// stored. Passing no track designation clears any existing one.
    /// </summary>
    public void UpdateDetails(string name, string industryType, int spotCapacity, string? trackDesignation = null)
    {
        Name = name;
        IndustryType = industryType;
        SpotCapacity = spotCapacity;
        TrackDesignation = trackDesignation;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetActive(bool isActive)
    {
        IsActive = isActive;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Delivery raises the running total and the current count together. Nothing compares the count
    /// with SpottingCapacity, so it can go past that limit.
    /// </summary>
    public void RecordCarDelivery()
    {
        TotalCarsDelivered++;
        CurrentCarCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The lifetime pickup total always grows, but the current count stops at zero. So pickups with
    /// no cars spotted are still counted in TotalCarsPickedUp.
    /// </summary>
    public void RecordCarPickup()
    {
        TotalCarsPickedUp++;
        if (CurrentCarCount > 0)
            CurrentCarCount--;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only the current count is reset; TotalCarsDelivered and TotalCarsPickedUp keep their values.
    /// </summary>
    public void ResetCarCount()
    {
        CurrentCarCount = 0;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Set the railroad's industrial spotting capacity — the maximum number of cars this industry can
    /// have spotted at once.
    /// </summary>
    public void SetSpottingCapacity(int? capacity)
    {
        // Null clears the capacity and zero is allowed; only negative values are rejected.
        if (capacity.HasValue && capacity.Value < 0)
            throw new ArgumentException("Spotting capacity cannot be negative.", nameof(capacity));

        SpottingCapacity = capacity;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Link this physical spot to an economy industry by id. Only a non-empty GUID is validated here.
    /// </summary>
    public void AnchorTo(Guid economyIndustryId)
    {
        if (economyIndustryId == Guid.Empty)
            throw new ArgumentException("EconomyIndustryId is required", nameof(economyIndustryId));

        AnchorEconomyIndustryId = economyIndustryId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Remove the link to an economy record.
    /// </summary>
    public void ClearAnchor()
    {
        AnchorEconomyIndustryId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The block this spot sits within. Null clears it.
    /// </summary>
    public void SetBlockId(Guid? blockId)
    {
        BlockId = blockId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The track cell this physical spot is paired with. Null clears it.
    /// </summary>
    public void SetSourceCell(Guid? sourceCellId)
    {
        SourceCellId = sourceCellId;
        UpdatedAt = DateTime.UtcNow;
    }
}
