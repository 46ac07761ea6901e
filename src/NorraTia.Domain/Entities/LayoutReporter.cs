/*
 * Tracks a layout reporter and the last two values it reported. Create checks the layout id,
 * organization id and system name. SetReport moves the current report into LastReport and stamps
 * the time of the new one. Separate methods set names, address, block association and mimic
 * position.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// JMRI Reporter — records what the last scan reported at its point on the layout.
/// </summary>
public class LayoutReporter : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;

    public string? UserName { get; private set; }
    public string? Comment { get; private set; }
    public string SystemName { get; private set; } = string.Empty;
    public string ReporterType { get; private set; } = "RFID"; // RFID, DCC, Transponding, etc.
    public string? ReporterAddress { get; private set; }
    public string? CurrentReport { get; private set; }
    public string? LastReport { get; private set; }
    public DateTime? LastReportTime { get; private set; }
    public Guid? AssociatedBlockId { get; private set; }

    // Position coordinates for mimic display
    public decimal? X { get; private set; }
    public decimal? Y { get; private set; }

    public string? JmriImportId { get; private set; }
    public string? Metadata { get; private set; }

    /// <summary>
    /// Private so callers must use Create and its checks.
    /// </summary>
    private LayoutReporter() { } // EF Core

    public static LayoutReporter Create(Guid layoutId, Guid organizationId, string systemName, string? userName = null, string reporterType = "RFID")
    {
        // Both ids must be non-empty Guids, so a reporter returned by Create always has a layout
        // and an organization.
        if (layoutId == Guid.Empty)
            throw new ArgumentException("Layout ID is required", nameof(layoutId));
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (string.IsNullOrWhiteSpace(systemName))
            throw new ArgumentException("System name is required", nameof(systemName));

        return new LayoutReporter
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            SystemName = systemName,
            UserName = userName,
            ReporterType = reporterType,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void UpdateNames(string? userName, string? comment)
    {
        UserName = userName;
        Comment = comment;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ConfigureAddress(string? reporterAddress)
    {
        ReporterAddress = reporterAddress;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetReport(string report)
    {
        // The shift only happens when a current report exists, so the first call leaves LastReport
        // null. After SetReport("A") then SetReport("B"), CurrentReport is "B" and LastReport is
        // "A". Sending the same value twice makes both fields equal.
        if (CurrentReport != null)
        {
            LastReport = CurrentReport;
        }
        CurrentReport = report;
        // LastReportTime marks when CurrentReport arrived, not when LastReport did.
        LastReportTime = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AssociateWithBlock(Guid? blockId)
    {
        // Null detaches the reporter from any block; the id is not checked against existing
        // blocks.
        AssociatedBlockId = blockId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPosition(decimal x, decimal y)
    {
        X = x;
        Y = y;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Set JMRI import ID for tracking
    /// </summary>
    public void SetJmriImportId(string jmriImportId)
    {
        JmriImportId = jmriImportId;
        UpdatedAt = DateTime.UtcNow;
    }
}
