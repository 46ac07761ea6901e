using NorraTia.SharedKernel;

namespace NorraTia.Domain.Events.RollingStock;

/// <summary>
/// Domain event raised when a RollingStock record is created via vision-based identification.
/// Links the vision analysis result to the resulting domain entity.
/// </summary>
public class RollingStockCreatedFromVisionEvent : IDomainEvent
{
    public Guid RollingStockId { get; }
    public Guid OrganizationId { get; }
    public Guid PhotoId { get; }
    /// <summary>
    /// Confidence is stored as supplied; no range is checked here.
    /// </summary>
    public decimal VisionConfidence { get; }
    /// <summary>
    /// The descriptive fields are optional and stay null when vision did not supply them.
    /// </summary>
    public string? Manufacturer { get; }
    public string? CatalogNumber { get; }
    public string? Scale { get; }
    public string? Condition { get; }
    public DateTime OccurredAt { get; }

    public RollingStockCreatedFromVisionEvent(
        Guid rollingStockId,
        Guid organizationId,
        Guid photoId,
        decimal visionConfidence,
        string? manufacturer = null,
        string? catalogNumber = null,
        string? scale = null,
        string? condition = null)
    {
        RollingStockId = rollingStockId;
        OrganizationId = organizationId;
        PhotoId = photoId;
        VisionConfidence = visionConfidence;
        Manufacturer = manufacturer;
        CatalogNumber = catalogNumber;
        Scale = scale;
        Condition = condition;
        // OccurredAt is always the construction time; callers cannot pass a time.
        OccurredAt = DateTime.UtcNow;
    }
}
