using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Regulatory rule governing how often a piece of rail equipment must be inspected.
/// Rules are scoped by Era and trigger type:
/// TimeBased (cadence in days), MileageBased (trigger threshold in miles), or
/// EventBased (no cadence/threshold; FRA-defined event trigger such as required-repair).
/// </summary>
public class InspectionRule : BaseEntity
{
    /// <summary>
    /// Rail-equipment type code (e.g., caboose, locomotive, boxcar, tank).
    /// </summary>
    public string EquipmentTypeCode { get; private set; } = string.Empty;

    /// <summary>
    /// Railroad era the rule applies to.
    /// </summary>
    public RailroadEra Era { get; private set; }

    /// <summary>FRA inspection code.</summary>
    public string InspectionCode { get; private set; } = string.Empty;

    /// <summary>Trigger type governing which CadenceDays/TriggerThreshold field is load-bearing.</summary>
    public InspectionTriggerType TriggerType { get; private set; }

    /// <summary>Cadence in days; populated only when TriggerType = TimeBased.</summary>
    public int? CadenceDays { get; private set; }

    /// <summary>Trigger threshold in miles; populated only when TriggerType = MileageBased.</summary>
    public int? TriggerThreshold { get; private set; }

    /// <summary>FRA / CFR compliance standard reference (e.g., "49 CFR 215.201"); nullable.</summary>
    public string? ComplianceStandard { get; private set; }

    /// <summary>Regulatory body identifier (e.g., "FRA"); nullable.</summary>
    public string? RegulatoryBody { get; private set; }

    /// <summary>Optional human-readable description (historical/operational surface); nullable.</summary>
    public string? Description { get; private set; }

    /// <summary>EF Core parameterless constructor.</summary>
    private InspectionRule() { }

    /// <summary>Creates a TimeBased inspection rule with a mandatory positive cadence in days.</summary>
    public static InspectionRule CreateTimeBased(
        string equipmentTypeCode,
        RailroadEra era,
        string inspectionCode,
        int cadenceDays,
        string? complianceStandard = null,
        string? regulatoryBody = null,
        string? description = null)
    {
        // The code fields are required for every trigger type and stored trimmed.
        ValidateEquipmentTypeCode(equipmentTypeCode);
        ValidateInspectionCode(inspectionCode);
        // Zero is rejected along with negatives, since a zero-day cadence would make the rule
        // always due.
        if (cadenceDays <= 0) throw new ArgumentException("CadenceDays must be > 0 for TimeBased rules", nameof(cadenceDays));

        // The unused threshold is set to null explicitly, so exactly one of the two trigger fields
        // is populated.
        return new InspectionRule
        {
            EquipmentTypeCode = equipmentTypeCode.Trim(),
            Era = era,
            InspectionCode = inspectionCode.Trim(),
            TriggerType = InspectionTriggerType.TimeBased,
            CadenceDays = cadenceDays,
            TriggerThreshold = null,
            ComplianceStandard = NormaliseOptional(complianceStandard),
            RegulatoryBody = NormaliseOptional(regulatoryBody),
            Description = NormaliseOptional(description)
        };
    }

    /// <summary>Creates a MileageBased inspection rule with a mandatory positive trigger threshold in miles.</summary>
    public static InspectionRule CreateMileageBased(
        string equipmentTypeCode,
        RailroadEra era,
        string inspectionCode,
        int triggerThreshold,
        string? complianceStandard = null,
        string? regulatoryBody = null,
        string? description = null)
    {
        ValidateEquipmentTypeCode(equipmentTypeCode);
        ValidateInspectionCode(inspectionCode);
        if (triggerThreshold <= 0) throw new ArgumentException("TriggerThreshold must be > 0 for MileageBased rules", nameof(triggerThreshold));

        return new InspectionRule
        {
            EquipmentTypeCode = equipmentTypeCode.Trim(),
            Era = era,
            InspectionCode = inspectionCode.Trim(),
            TriggerType = InspectionTriggerType.MileageBased,
            CadenceDays = null,
            TriggerThreshold = triggerThreshold,
            ComplianceStandard = NormaliseOptional(complianceStandard),
            RegulatoryBody = NormaliseOptional(regulatoryBody),
            Description = NormaliseOptional(description)
        };
    }

    /// <summary>Creates an EventBased inspection rule with no cadence or threshold (FRA-defined event trigger).</summary>
    public static InspectionRule CreateEventBased(
        string equipmentTypeCode,
        RailroadEra era,
        string inspectionCode,
        string? complianceStandard = null,
        string? regulatoryBody = null,
        string? description = null)
    {
        ValidateEquipmentTypeCode(equipmentTypeCode);
        ValidateInspectionCode(inspectionCode);

        // Event-based rules carry neither cadence nor threshold; both fields stay null.
        return new InspectionRule
        {
            EquipmentTypeCode = equipmentTypeCode.Trim(),
            Era = era,
            InspectionCode = inspectionCode.Trim(),
            TriggerType = InspectionTriggerType.EventBased,
            CadenceDays = null,
            TriggerThreshold = null,
            ComplianceStandard = NormaliseOptional(complianceStandard),
            RegulatoryBody = NormaliseOptional(regulatoryBody),
            Description = NormaliseOptional(description)
        };
    }

    /// <summary>Reconfigures the rule as TimeBased; clears stale TriggerThreshold.</summary>
    public void UpdateTimeBased(int cadenceDays)
    {
        // Validation runs before any field changes, so a rejected value leaves the rule's current
        // trigger intact.
        if (cadenceDays <= 0) throw new ArgumentException("CadenceDays must be > 0 for TimeBased rules", nameof(cadenceDays));
        TriggerType = InspectionTriggerType.TimeBased;
        CadenceDays = cadenceDays;
        // The threshold is cleared so a rule switched from mileage-based does not keep a stale
        // value.
        TriggerThreshold = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Reconfigures the rule as MileageBased; clears stale CadenceDays.</summary>
    public void UpdateMileageBased(int triggerThreshold)
    {
        if (triggerThreshold <= 0) throw new ArgumentException("TriggerThreshold must be > 0 for MileageBased rules", nameof(triggerThreshold));
        TriggerType = InspectionTriggerType.MileageBased;
        // The cadence is cleared so a rule switched from time-based does not keep a stale value.
        CadenceDays = null;
        TriggerThreshold = triggerThreshold;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Reconfigures the rule as EventBased; clears both CadenceDays and TriggerThreshold.</summary>
    public void UpdateEventBased()
    {
        // Switching to event-based clears both numeric fields, restoring the invariant that
        // neither is set.
        TriggerType = InspectionTriggerType.EventBased;
        CadenceDays = null;
        TriggerThreshold = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Updates the regulatory reference metadata (compliance standard + regulatory body).</summary>
    public void UpdateRegulatoryReference(string? complianceStandard, string? regulatoryBody)
    {
        // Both references are replaced together; a null or blank value clears the corresponding
        // field.
        ComplianceStandard = NormaliseOptional(complianceStandard);
        RegulatoryBody = NormaliseOptional(regulatoryBody);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Updates the human-readable description.</summary>
    public void UpdateDescription(string? description)
    {
        Description = NormaliseOptional(description);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// nameof(value) reports the helper's own parameter name, not the caller's argument name.
    /// </summary>
    private static void ValidateEquipmentTypeCode(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("EquipmentTypeCode is required", nameof(value));
    }

    private static void ValidateInspectionCode(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("InspectionCode is required", nameof(value));
    }

    private static string? NormaliseOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
