/*
 * Keeps an operating card for a locomotive on a layout. It holds reporting marks, road number,
 * class, DCC address and channel, a usual assignment, function map text, an optional link to a
 * rolling stock item, and the train the locomotive is currently assigned to. Create and Update
 * apply the same normalization: they trim text, uppercase the marks and road number, and turn
 * blank optional text into null. AssignToTrain and Release set and clear the train symbol
 * independently of Update.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents an operational locomotive card for tracking locomotive assignments
/// and consists on a model railroad layout.
/// </summary>
public class LocomotiveCard : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; }

    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; }

    public Guid? RollingStockId { get; private set; }
    public virtual RollingStock? RollingStock { get; private set; }

    public string ReportingMarks { get; private set; } = string.Empty;
    public string? RoadNumber { get; private set; }
    public string? LocomotiveClass { get; private set; }
    public int? DccAddress { get; private set; }
    public int? DccChannel { get; private set; }
    public string? NormalAssignment { get; private set; }
    public string? FunctionMap { get; private set; } // JSON: {"F0": "Headlight", "F1": "Bell", etc.}
    public string? AssignedTrainSymbol { get; private set; }

    private LocomotiveCard() { } // EF Core constructor

    /// <summary>
    /// Requires non-empty organization and layout IDs and non-blank reporting marks. DCC address
    /// and channel are stored without range checks, and rollingStockId may be null.
    /// </summary>
    public static LocomotiveCard Create(
        Guid organizationId,
        Guid layoutId,
        string reportingMarks,
        string? roadNumber = null,
        string? locomotiveClass = null,
        int? dccAddress = null,
        int? dccChannel = null,
        string? normalAssignment = null,
        string? functionMap = null,
        Guid? rollingStockId = null)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization is required", nameof(organizationId));

        if (layoutId == Guid.Empty)
            throw new ArgumentException("Layout is required", nameof(layoutId));

        if (string.IsNullOrWhiteSpace(reportingMarks))
            throw new ArgumentException("ReportingMarks are required", nameof(reportingMarks));

        // For example, reportingMarks " up " and roadNumber " 844b " become UP and 844B, while
        // locomotiveClass " FEF-3 " is only trimmed, and a roadNumber of spaces becomes null.
        // ToUpperInvariant makes the casing independent of the current culture.
        return new LocomotiveCard
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            RollingStockId = rollingStockId,
            ReportingMarks = reportingMarks.Trim().ToUpperInvariant(),
            RoadNumber = string.IsNullOrWhiteSpace(roadNumber) ? null : roadNumber.Trim().ToUpperInvariant(),
            LocomotiveClass = string.IsNullOrWhiteSpace(locomotiveClass) ? null : locomotiveClass.Trim(),
            DccAddress = dccAddress,
            DccChannel = dccChannel,
            NormalAssignment = string.IsNullOrWhiteSpace(normalAssignment) ? null : normalAssignment.Trim(),
            FunctionMap = string.IsNullOrWhiteSpace(functionMap) ? null : functionMap.Trim(),
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// The symbol is trimmed and uppercased like the reporting marks, so x12 and X12 store the same
    /// value. A new call overwrites any current assignment without a check.
    /// </summary>
    public void AssignToTrain(string trainSymbol)
    {
        if (string.IsNullOrWhiteSpace(trainSymbol))
            throw new ArgumentException("Train symbol is required", nameof(trainSymbol));

        AssignedTrainSymbol = trainSymbol.Trim().ToUpperInvariant();
        UpdatedAt = DateTime.UtcNow;
    }

    public void Release()
    {
        AssignedTrainSymbol = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Replaces every editable field, including setting RollingStockId to null when null is passed.
    /// OrganizationId, LayoutId and AssignedTrainSymbol are left unchanged.
    /// </summary>
    public void Update(
        string reportingMarks,
        string? roadNumber,
        string? locomotiveClass,
        int? dccAddress,
        int? dccChannel,
        string? normalAssignment,
        string? functionMap,
        Guid? rollingStockId)
    {
        if (string.IsNullOrWhiteSpace(reportingMarks))
            throw new ArgumentException("ReportingMarks are required", nameof(reportingMarks));

        ReportingMarks = reportingMarks.Trim().ToUpperInvariant();
        RoadNumber = string.IsNullOrWhiteSpace(roadNumber) ? null : roadNumber.Trim().ToUpperInvariant();
        LocomotiveClass = string.IsNullOrWhiteSpace(locomotiveClass) ? null : locomotiveClass.Trim();
        DccAddress = dccAddress;
        DccChannel = dccChannel;
        NormalAssignment = string.IsNullOrWhiteSpace(normalAssignment) ? null : normalAssignment.Trim();
        // The function map is stored as trimmed text only; nothing here parses or validates it.
        FunctionMap = string.IsNullOrWhiteSpace(functionMap) ? null : functionMap.Trim();
        RollingStockId = rollingStockId;
        UpdatedAt = DateTime.UtcNow;
    }
}
