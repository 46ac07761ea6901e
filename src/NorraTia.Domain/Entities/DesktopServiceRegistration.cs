/*
 * Tracks one registered desktop relay service for an organization and user: its identity, its JMRI
 * connection details, a Status and usage counters. Create starts every registration Offline and
 * enabled. RecordOnline, RecordHeartbeat, RecordOffline and Disable then move Status, while Enable
 * only flips IsEnabled. Heartbeats refresh LastHeartbeatAt, which IsStale compares against a
 * five-minute window.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class DesktopServiceRegistration : BaseEntity
{
    public string ServiceName { get; private set; } = string.Empty;
    public string MachineName { get; private set; } = string.Empty;
    public Guid OrganizationId { get; private set; }
    public Guid UserId { get; private set; }
    public Guid? LayoutId { get; private set; }
    public Guid? ApiKeyId { get; private set; }
    public string? JmriWebSocketUrl { get; private set; }
    public string Version { get; private set; } = string.Empty;
    public string? JmriVersion { get; private set; }
    public DesktopServiceStatus Status { get; private set; }
    public DateTime? LastSeenAt { get; private set; }
    public DateTime? LastHeartbeatAt { get; private set; }
    public string? LastJmriStatus { get; private set; }
    public string? Notes { get; private set; }
    public bool IsEnabled { get; private set; } = true;
    public long CommandsRelayedCount { get; private set; }
    public long EventsForwardedCount { get; private set; }

    /// <summary>
    /// Outside the class, construction goes through Create, which enforces the required IDs and
    /// name.
    /// </summary>
    private DesktopServiceRegistration() { }

    public static DesktopServiceRegistration Create(
        Guid organizationId,
        Guid userId,
        string serviceName,
        string machineName,
        string version,
        Guid? layoutId = null,
        string? jmriWebSocketUrl = null,
        string? notes = null)
    {
        // Only the two IDs and serviceName are checked; machineName and version may be null and
        // get fallbacks below.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (userId == Guid.Empty)
            throw new ArgumentException("User ID is required", nameof(userId));
        if (string.IsNullOrWhiteSpace(serviceName))
            throw new ArgumentException("Service name is required", nameof(serviceName));

        // A null machineName falls back to the name of the machine executing this code. A null
        // version becomes "1.0.0", but an empty or blank version is kept as an empty string after
        // trimming.
        return new DesktopServiceRegistration
        {
            OrganizationId = organizationId,
            UserId = userId,
            ServiceName = serviceName.Trim(),
            MachineName = machineName?.Trim() ?? Environment.MachineName,
            Version = version?.Trim() ?? "1.0.0",
            LayoutId = layoutId,
            JmriWebSocketUrl = jmriWebSocketUrl?.Trim(),
            Notes = notes?.Trim(),
            Status = DesktopServiceStatus.Offline,
            IsEnabled = true,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    public void Update(string? serviceName, string? notes = null)
    {
        // A null or blank name keeps the current name, whereas a null notes argument clears Notes.
        if (!string.IsNullOrWhiteSpace(serviceName))
            ServiceName = serviceName.Trim();
        Notes = notes?.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    public void AssociateWithLayout(Guid layoutId)
    {
        LayoutId = layoutId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AssociateWithApiKey(Guid apiKeyId)
    {
        ApiKeyId = apiKeyId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordOnline(string version, string? jmriWebSocketUrl = null)
    {
        Status = DesktopServiceStatus.Online;
        // A null version or URL keeps the previous value. A non-null blank one is stored as an
        // empty string.
        Version = version?.Trim() ?? Version;
        JmriWebSocketUrl = jmriWebSocketUrl?.Trim() ?? JmriWebSocketUrl;
        LastSeenAt = DateTime.UtcNow;
        LastHeartbeatAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordHeartbeat(string? jmriVersion, string? jmriStatus)
    {
        // Unlike RecordOnline, this overwrites JmriVersion and LastJmriStatus even with null.
        // Status is then chosen by a case-insensitive match on jmriStatus: "Connected" gives
        // Online, and null or any unrecognized text also gives Online. The switch runs regardless
        // of IsEnabled, so a heartbeat after Disable replaces the Disabled status.
        LastHeartbeatAt = DateTime.UtcNow;
        LastSeenAt = DateTime.UtcNow;
        JmriVersion = jmriVersion?.Trim();
        LastJmriStatus = jmriStatus?.Trim();
        
        // Update status based on JMRI status
        Status = jmriStatus?.ToLowerInvariant() switch
        {
            "connected" => DesktopServiceStatus.Online,
            "connecting" => DesktopServiceStatus.Connecting,
            "disconnected" => DesktopServiceStatus.JmriDisconnected,
            "error" => DesktopServiceStatus.Error,
            _ => DesktopServiceStatus.Online
        };
        
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordOffline()
    {
        Status = DesktopServiceStatus.Offline;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The count is added unchecked, so a negative argument lowers the total.
    /// </summary>
    public void IncrementCommandCount(int count = 1)
    {
        CommandsRelayedCount += count;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementEventCount(int count = 1)
    {
        EventsForwardedCount += count;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Status is not changed here; after Disable it stays Disabled until the next RecordOnline or
    /// RecordHeartbeat.
    /// </summary>
    public void Enable()
    {
        IsEnabled = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Disable()
    {
        IsEnabled = false;
        Status = DesktopServiceStatus.Disabled;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// For example, a heartbeat 6 minutes ago makes this true, and one exactly 5 minutes ago does
    /// not. A registration that has never sent a heartbeat is never stale.
    /// </summary>
    public bool IsStale =>
        LastHeartbeatAt.HasValue &&
        (DateTime.UtcNow - LastHeartbeatAt.Value).TotalMinutes > 5;
}
