/*
 * Stores an estimated value for one rolling-stock item in an organization, with its source and the
 * date the estimate applies to. The public constructor and Update set all of the value fields
 * together, and Update always resets ValuationDate to the current UTC time.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class Valuation : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public Guid RollingStockId { get; set; }
    public virtual RollingStock RollingStock { get; private set; } = null!;

    public decimal EstimatedValue { get; private set; }
    public ValuationSource Source { get; private set; }
    public DateTime ValuationDate { get; private set; }

    public string? Notes { get; private set; }
    public string? SourceUrl { get; private set; }

    private Valuation() { }

    public Valuation(
        Guid organizationId,
        Guid rollingStockId,
        decimal estimatedValue,
        ValuationSource source,
        DateTime? valuationDate = null,
        string? notes = null,
        string? sourceUrl = null)
    {
        OrganizationId = organizationId;
        RollingStockId = rollingStockId;
        EstimatedValue = estimatedValue;
        Source = source;
        // A date passed by the caller, such as a past appraisal, is kept as given; null means the
        // current UTC time.
        ValuationDate = valuationDate ?? DateTime.UtcNow;
        Notes = notes;
        SourceUrl = sourceUrl;
    }

    public void Update(
        decimal estimatedValue,
        ValuationSource source,
        string? notes = null,
        string? sourceUrl = null)
    {
        EstimatedValue = estimatedValue;
        Source = source;
        ValuationDate = DateTime.UtcNow;
        // Notes and SourceUrl are replaced outright, so calling Update without them clears their
        // earlier values.
        Notes = notes;
        SourceUrl = sourceUrl;
    }
}
