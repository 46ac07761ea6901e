/*
 * Models a layout industry's request for empty cars of one car type, which stays open until a car
 * card is recorded against it. Create checks and normalises the inputs. Update edits an open
 * request, and Fulfill closes it by storing the car card and the time. Once fulfilled, later
 * Update and Fulfill calls change nothing and throw nothing.
 */
using NorraTia.SharedKernel;
namespace NorraTia.Domain.Entities;
public class EmptyCarOrder : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;
    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;
    public Guid RequestingIndustryId { get; private set; }
    public virtual LayoutIndustry RequestingIndustry { get; private set; } = null!;
    public string CarTypeRequested { get; private set; } = string.Empty;
    /// <summary>
    /// Create and Update both reject values below 1, so a stored quantity is always at least 1.
    /// </summary>
    public int Quantity { get; private set; } = 1;
    public DateTime RequestedAt { get; private set; }
    public DateTime? FulfilledAt { get; private set; }
    public Guid? FulfilledByCarCardId { get; private set; }
    public virtual CarCard? FulfilledByCarCard { get; private set; }
    public string? Notes { get; private set; }
    /// <summary>
    /// Reads only FulfilledAt; FulfilledByCarCardId is not consulted.
    /// </summary>
    public bool IsFulfilled => FulfilledAt.HasValue;
    /// <summary>
    /// The constructor is private, so code outside the class cannot call it and uses Create
    /// instead.
    /// </summary>
    private EmptyCarOrder() { }
    public static EmptyCarOrder Create(Guid organizationId, Guid layoutId, Guid requestingIndustryId, string carTypeRequested, int quantity = 1, string? notes = null, DateTime? requestedAt = null)
    {
        // The checks run in order, and only the first failing argument is reported.
        if (organizationId == Guid.Empty)
        {
            throw new ArgumentException("Organization is required", nameof(organizationId));
        }
        if (layoutId == Guid.Empty)
        {
            throw new ArgumentException("Layout is required", nameof(layoutId));
        }
        if (requestingIndustryId == Guid.Empty)
        {
            throw new ArgumentException("RequestingIndustry is required", nameof(requestingIndustryId));
        }
        if (string.IsNullOrWhiteSpace(carTypeRequested))
        {
            throw new ArgumentException("CarTypeRequested is required", nameof(carTypeRequested));
        }
        if (quantity < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(quantity), "Quantity must be at least 1");
        }
        // The car type is trimmed and upper-cased, so " boxcar " is stored as "BOXCAR" and
        // compares equal to "BOXCAR".
        EmptyCarOrder emptyCarOrder = new EmptyCarOrder
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            RequestingIndustryId = requestingIndustryId,
            CarTypeRequested = carTypeRequested.Trim().ToUpperInvariant(),
            Quantity = quantity
        };
        // Notes that are empty or only whitespace become null rather than an empty string.
        emptyCarOrder.Notes = (string.IsNullOrWhiteSpace(notes) ? null : notes.Trim());
        DateTime? requestedAt2 = requestedAt;
        // A given requestedAt lets the request carry an earlier time, while CreatedAt is always
        // the current UTC time.
        emptyCarOrder.RequestedAt = requestedAt2 ?? DateTime.UtcNow;
        emptyCarOrder.CreatedAt = DateTime.UtcNow;
        return emptyCarOrder;
    }
    public void Fulfill(Guid carCardId)
    {
        // On an order that is already fulfilled the call does nothing, even for Guid.Empty, so the
        // first car card and time are kept.
        if (!FulfilledAt.HasValue)
        {
            if (carCardId == Guid.Empty)
            {
                throw new ArgumentException("CarCard is required", "carCardId");
            }
            FulfilledByCarCardId = carCardId;
            FulfilledAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }
    public void Update(string carTypeRequested, int quantity, string? notes)
    {
        // This returns before validation, so even invalid arguments pass silently once the order
        // is fulfilled.
        if (FulfilledAt.HasValue)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(carTypeRequested))
        {
            throw new ArgumentException("CarTypeRequested is required", "carTypeRequested");
        }
        if (quantity < 1)
        {
            throw new ArgumentOutOfRangeException("quantity", "Quantity must be at least 1");
        }
        // Uses the same trimming, upper-casing and blank-to-null rules as Create, so edited and
        // new orders store values alike.
        CarTypeRequested = carTypeRequested.Trim().ToUpperInvariant();
        Quantity = quantity;
        Notes = (string.IsNullOrWhiteSpace(notes) ? null : notes.Trim());
        UpdatedAt = DateTime.UtcNow;
    }
}
