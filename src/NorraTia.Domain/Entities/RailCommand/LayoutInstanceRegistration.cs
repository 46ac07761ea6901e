/*
 * Tracks one running instance attached to a layout: its identity and machine, whether it is online
 * and through which SignalR connection, its heartbeat and session times, and its assigned role.
 * GoOnline and GoOffline switch the online flag and the connection ID together, while Heartbeat
 * refreshes only LastHeartbeat in between.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class LayoutInstanceRegistration : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public Guid InstanceId { get; private set; }
    public string DisplayName { get; private set; } = string.Empty;
    public string MachineName { get; private set; }
    public bool IsOnline { get; private set; }
    public DateTime? LastHeartbeat { get; private set; }
    public DateTime? LastSessionStart { get; private set; }
    public string? SignalRConnectionId { get; private set; }
    public bool IsPrimaryDispatcher { get; private set; }
    public string? AssignedRole { get; private set; }

    private LayoutInstanceRegistration() { }

    public static LayoutInstanceRegistration Create(Guid organizationId, Guid layoutId, Guid instanceId, string displayName, string machineName)
    {
        return new LayoutInstanceRegistration
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            InstanceId = instanceId,
            DisplayName = displayName,
            MachineName = machineName,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void GoOnline(string signalRConnectionId, string machineName)
    {
        IsOnline = true;
        SignalRConnectionId = signalRConnectionId;
        // A null machine name keeps the stored one instead of overwriting it.
        MachineName = machineName ?? MachineName;
        LastSessionStart = DateTime.UtcNow;
        LastHeartbeat = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Clears the connection ID but keeps LastHeartbeat and LastSessionStart, so the last known
    /// times stay readable while the instance is offline.
    /// </summary>
    public void GoOffline()
    {
        IsOnline = false;
        SignalRConnectionId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Unlike the other mutators, this leaves UpdatedAt unchanged, and it does not check IsOnline.
    /// </summary>
    public void Heartbeat()
    {
        LastHeartbeat = DateTime.UtcNow;
    }

    public void UpdateRole(string? assignedRole, bool isPrimaryDispatcher)
    {
        AssignedRole = assignedRole;
        IsPrimaryDispatcher = isPrimaryDispatcher;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateDisplayName(string displayName)
    {
        DisplayName = displayName;
        UpdatedAt = DateTime.UtcNow;
    }
}
