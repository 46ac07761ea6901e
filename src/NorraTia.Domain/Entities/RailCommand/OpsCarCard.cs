namespace NorraTia.Domain.Entities.RailCommand;

using System.Text.Json;
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// OpsCarCard is the Ops equivalent of a waybill.
/// It links a specific car to an OpsSession, tracks its position on the board,
/// and maintains a history of destinations for tracking.
/// </summary>
public class OpsCarCard : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public Guid OpsSessionId { get; private set; }

    public Guid? RollingStockId { get; private set; }

    public string CarReportingMark { get; private set; } = string.Empty;

    public Guid OriginBlockId { get; private set; }

    public Guid DestinationBlockId { get; private set; }

    public Guid? CurrentBlockId { get; private set; }

    public OpsCarCardStatus Status { get; private set; }

    /// <summary>
    /// JSON serialized list of destination entries for waybill history.
    /// </summary>
    public string? WaybillHistory { get; private set; }

    private OpsCarCard() { }

    /// <summary>
    /// Create a new OpsCarCard for tracking a car through an OpsSession.
    /// </summary>
    public static OpsCarCard Create(
        Guid organizationId,
        Guid opsSessionId,
        string carReportingMark,
        Guid originBlockId,
        Guid destinationBlockId)
    {
        // All ids and the reporting mark are required so a card is always tied to a session and
        // two real blocks.
        if (organizationId == Guid.Empty)
        {
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        }

        if (opsSessionId == Guid.Empty)
        {
            throw new ArgumentException("OpsSession ID is required", nameof(opsSessionId));
        }

        if (string.IsNullOrWhiteSpace(carReportingMark))
        {
            throw new ArgumentException("Car reporting mark is required", nameof(carReportingMark));
        }

        if (originBlockId == Guid.Empty)
        {
            throw new ArgumentException("Origin block ID is required", nameof(originBlockId));
        }

        if (destinationBlockId == Guid.Empty)
        {
            throw new ArgumentException("Destination block ID is required", nameof(destinationBlockId));
        }

        return new OpsCarCard
        {
            OrganizationId = organizationId,
            OpsSessionId = opsSessionId,
            CarReportingMark = carReportingMark,
            OriginBlockId = originBlockId,
            DestinationBlockId = destinationBlockId,
            CurrentBlockId = originBlockId,
            Status = OpsCarCardStatus.AtOrigin,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Set the rolling stock ID for this car card.
    /// </summary>
    public void SetRollingStockId(Guid rollingStockId)
    {
        RollingStockId = rollingStockId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Mark the car as picked up and moving to its destination.
    /// </summary>
    public void PickUp()
    {
        if (Status is OpsCarCardStatus.InTransit)
        {
            throw new InvalidOperationException("Car is already in transit.");
        }

        Status = OpsCarCardStatus.InTransit;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Mark the car as delivered to its destination.
    /// </summary>
    public void Deliver()
    {
        if (Status != OpsCarCardStatus.InTransit)
        {
            throw new InvalidOperationException("Only in-transit cars can be delivered.");
        }

        Status = OpsCarCardStatus.AtDestination;
        CurrentBlockId = DestinationBlockId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Add an entry to the waybill history.
    /// </summary>
    public void AddWaybillEntry(string destination)
    {
        if (string.IsNullOrWhiteSpace(destination))
        {
            throw new ArgumentException("Destination is required", nameof(destination));
        }

        var history = DeserializeHistory();
        history.Add(destination);
        WaybillHistory = JsonSerializer.Serialize(history);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update the current location of the car.
    /// </summary>
    public void UpdateLocation(Guid blockId)
    {
        if (blockId == Guid.Empty)
        {
            throw new ArgumentException("Block ID is required", nameof(blockId));
        }

        CurrentBlockId = blockId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Get the waybill history as a list of strings.
    /// </summary>
    public List<string> GetWaybillHistory()
    {
        return DeserializeHistory();
    }

    private List<string> DeserializeHistory()
    {
        if (string.IsNullOrWhiteSpace(WaybillHistory))
        {
            return new List<string>();
        }

        // A stored JSON null yields an empty list; malformed JSON throws from the serializer.
        return JsonSerializer.Deserialize<List<string>>(WaybillHistory) ?? new List<string>();
    }
}
