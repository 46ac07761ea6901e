/*
 * Holds the settings for one leg of a waybill: the industries it runs between, the commodity, and
 * whether the car moves loaded or empty. Waybill.CurrentStep finds a step by matching StepNumber
 * to the waybill's CurrentStepNumber. Create and SetStepNumber reject numbers below 1 to match
 * that 1-based counter.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// One leg of a waybill's journey (origin -> destination).
/// </summary>
public class WaybillStep : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public Guid WaybillId { get; private set; }
    public int StepNumber { get; private set; }

    // Route (nullable for unset rows)
    public Guid? OriginIndustryId { get; private set; }
    public Guid? DestinationIndustryId { get; private set; }

    public string? Commodity { get; private set; }
    /// <summary>
    /// Defaults to loaded. Waybill.IsReadyForPickup and NeedsEmptyReturn read this flag from the
    /// current step.
    /// </summary>
    public bool IsLoaded { get; private set; } = true;
    public decimal? LoadedWeight { get; private set; }
    public string? RouteVia { get; private set; }
    public string? SpecialInstructions { get; private set; }

    // Navigation
    public virtual Waybill Waybill { get; private set; } = null!;
    public virtual LayoutIndustry? OriginIndustry { get; private set; }
    public virtual LayoutIndustry? DestinationIndustry { get; private set; }

    private WaybillStep()
    {
    }

    public static WaybillStep Create(
        Guid organizationId,
        Guid waybillId,
        int stepNumber,
        Guid? originIndustryId = null,
        Guid? destinationIndustryId = null,
        string? commodity = null,
        bool isLoaded = true,
        decimal? loadedWeight = null,
        string? routeVia = null,
        string? specialInstructions = null,
        string? createdBy = null)
    {
        // Empty organization or waybill ids and step numbers below 1 throw ArgumentException. The
        // route fields may stay null for a step that is not set up yet.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (waybillId == Guid.Empty)
            throw new ArgumentException("Waybill ID is required", nameof(waybillId));
        if (stepNumber < 1)
            throw new ArgumentException("StepNumber must be >= 1", nameof(stepNumber));

        return new WaybillStep
        {
            OrganizationId = organizationId,
            WaybillId = waybillId,
            StepNumber = stepNumber,
            OriginIndustryId = originIndustryId,
            DestinationIndustryId = destinationIndustryId,
            Commodity = commodity,
            IsLoaded = isLoaded,
            LoadedWeight = loadedWeight,
            RouteVia = routeVia,
            SpecialInstructions = specialInstructions,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// Changes this step's number only. It does not check uniqueness against sibling steps or
    /// adjust the waybill's StepCount and CurrentStepNumber; Waybill.SyncStepCountAndClamp brings
    /// those back in line.
    /// </summary>
    public void SetStepNumber(int stepNumber)
    {
        if (stepNumber < 1)
            throw new ArgumentException("StepNumber must be >= 1", nameof(stepNumber));
        StepNumber = stepNumber;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateRouting(Guid? originIndustryId, Guid? destinationIndustryId, string? commodity, bool isLoaded)
    {
        // All four values are replaced together, so passing null clears the route or commodity
        // rather than keeping the old value.
        OriginIndustryId = originIndustryId;
        DestinationIndustryId = destinationIndustryId;
        Commodity = commodity;
        IsLoaded = isLoaded;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateDetails(decimal? loadedWeight, string? routeVia, string? specialInstructions)
    {
        LoadedWeight = loadedWeight;
        RouteVia = routeVia;
        SpecialInstructions = specialInstructions;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Delete(string? deletedBy = null)
    {
        // Waybill.CurrentStep skips a soft-deleted step at once, but the waybill's StepCount only
        // drops the next time AddStep or SyncStepCountAndClamp recounts.
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
