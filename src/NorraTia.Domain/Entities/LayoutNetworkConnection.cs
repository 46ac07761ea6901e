/*
 * Describes an interchange where a layout meets an outside rail network: its name, type, gateways,
 * direction, capacity and traffic flow. Create requires a name and a primary gateway. The other
 * settings start at fixed defaults: one staging track, 20-car trains, 10 trains a day, traffic
 * both ways, active, and empty JSON lists. Regions and connecting railroads are kept as raw JSON
 * text. The links to an internal block and to a graph node are optional and set separately.
 */
using System.Text.Json;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Network Connection - Interchange/gateway to external railroad network (Southern Pacific at Davis, etc.)
/// </summary>
public class LayoutNetworkConnection : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;
    public string Name { get; private set; } = string.Empty; // "UP Sacramento Interchange"
    public NetworkConnectionType ConnectionType { get; private set; }
    public string PrimaryGateway { get; private set; } = string.Empty; // UP_SACRAMENTO, DWP_TRANSFER, etc.
    public string? BlockId { get; private set; } // JMRI block connecting this gateway to internal track
    public Guid? GraphNodeId { get; private set; } // Graph node where this gateway is joined
    public string? SecondaryGateway { get; private set; }
    /// <summary>
    /// Stored as JSON array text that this class never parses, so any string passed to
    /// SetServesRegions is kept as is.
    /// </summary>
    public string ServesRegions { get; private set; } = "[]"; // JSON array: ["Sacramento", "Central Valley"]
    public string ConnectingRailroads { get; private set; } = "[]"; // JSON array: ["UP", "BNSF", "DWP"]
    public CardinalDirection Direction { get; private set; }
    public int StagingTrackCount { get; private set; } = 1;
    public int MaxTrainLengthCars { get; private set; } = 20;
    public int TrainsPerDay { get; private set; } = 10;
    public TrafficDirection TrafficFlow { get; private set; } = TrafficDirection.Both;
    public bool IsActive { get; private set; } = true;

    private LayoutNetworkConnection() { } // EF Core

    public static LayoutNetworkConnection Create(
        Guid layoutId,
        Guid organizationId,
        string name,
        NetworkConnectionType connectionType,
        string primaryGateway,
        CardinalDirection direction)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Connection name is required", nameof(name));
        if (string.IsNullOrWhiteSpace(primaryGateway))
            throw new ArgumentException("Primary gateway is required", nameof(primaryGateway));

        return new LayoutNetworkConnection
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            Name = name,
            ConnectionType = connectionType,
            PrimaryGateway = primaryGateway,
            Direction = direction,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void UpdateDetails(
        string name,
        NetworkConnectionType connectionType,
        string primaryGateway,
        string? secondaryGateway,
        CardinalDirection direction)
    {
        // Every field is replaced, so passing null for secondaryGateway clears it. Name and
        // primary gateway are stored here without the blank checks that Create applies.
        Name = name;
        ConnectionType = connectionType;
        PrimaryGateway = primaryGateway;
        SecondaryGateway = secondaryGateway;
        Direction = direction;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetServesRegions(string regionsJson)
    {
        // A null argument falls back to the empty array "[]", matching the initial value instead
        // of storing null.
        ServesRegions = regionsJson ?? "[]";
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetConnectingRailroads(string railroadsJson)
    {
        // Same null fallback as SetServesRegions, so a null argument leaves "[]" rather than null.
        ConnectingRailroads = railroadsJson ?? "[]";
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateCapacity(int stagingTrackCount, int maxTrainLengthCars, int trainsPerDay)
    {
        // Only the staging track count has a lower bound. For example, (0, 30, 12) throws, while
        // (2, 0, 0) is accepted because the train length and trains-per-day values are stored
        // unchecked.
        if (stagingTrackCount < 1)
            throw new ArgumentException("Must have at least 1 staging track", nameof(stagingTrackCount));

        StagingTrackCount = stagingTrackCount;
        MaxTrainLengthCars = maxTrainLengthCars;
        TrainsPerDay = trainsPerDay;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTrafficFlow(TrafficDirection trafficFlow)
    {
        TrafficFlow = trafficFlow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Link this gateway to the internal JMRI block where it connects. Null clears the link.
    /// </summary>
    public void LinkToBlock(string? blockId)
    {
        // Kept as free text rather than a Guid, and not looked up against any block here.
        BlockId = blockId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Anchors this external connection to a specific <see cref="GraphNode"/>. Null clears the link.
    /// </summary>
    public void LinkToGraphNode(Guid? graphNodeId)
    {
        GraphNodeId = graphNodeId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetActive(bool isActive)
    {
        IsActive = isActive;
        UpdatedAt = DateTime.UtcNow;
    }
}
