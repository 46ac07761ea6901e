using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Era-scoped maintenance policy row (Arc A1.C). One row per era. Drives routine-inspection
/// cadence + condition thresholds + budget split used by downstream services. Seeded with one
/// active row per era at migration time; written only by an admin policy-editing UI (not
/// shipped in this arc — tracked in known_gaps.md as the CommSignal-rules-UI pattern).
/// </summary>
/// <remarks>
/// These columns are POLICY INPUTS, not facts. The operator overrides any of them per-equipment
/// when reality disagrees: the flow windchime gantry in Bennett, BC was inspected every
/// 3 months for 50 years (3.2x the urban-era default of 24 months). The override flow lives
/// downstream; this entity only carries the era-default baseline.
/// </remarks>
public class MaintenancePolicyByEra : BaseEntity
{
    /// <summary>The era this row governs. Unique across rows (one policy per era).</summary>
    public RailroadEra Era { get; private set; }

    /// <summary>Routine inspection cadence in calendar days. Default for Urban Era is 730
    /// (24 months). Steam Era typical 90; Early Diesel 365; Heritage operations 90 (no
    /// contractual cadence). The famous Bennett BC negative-case rule reflects the right
    /// default in even eras — operators override per-equipment.</summary>
    public int RoutineInspectionCadenceDays { get; private set; }

    /// <summary>Condition-% threshold BELOW which a repair is recommended.</summary>
    public decimal RepairThresholdConditionPct { get; private set; }

    /// <summary>Condition-% threshold BELOW which replacement is recommended. Must be
    /// &lt; <see cref="RepairThresholdConditionPct"/>; the gap between the two is the "repair
    /// band" (asset is repairable; not yet at replace).</summary>
    public decimal ReplaceThresholdConditionPct { get; private set; }

    /// <summary>Modernisation budget fraction (0..1) for the era. Consumed by Arc A3's
    /// progress-against-estimate service.</summary>
    public decimal ModernizationBudgetPct { get; private set; }

    /// <summary>Scrap-recovery value fraction (0..1) for the era. An asset past replace-threshold
    /// is worth this much as scrap rather than zero.</summary>
    public decimal ScrapValuePct { get; private set; }

    /// <summary>Philosophy tag — surfaces the operator's maintenance posture in reports.</summary>
    public MaintenancePhilosophy MaintenancePhilosophy { get; private set; }

    /// <summary>Optional default supplier preference for the era — operators can override per
    /// work order. Distinct supplier management system is a separate-arc capability.</summary>
    public string? PreferredSupplier { get; private set; }

    /// <summary>Free-text notes — capture the rationale the seed used for this era's defaults.</summary>
    public string? Notes { get; private set; }

    private MaintenancePolicyByEra() { } // EF Core

    public static MaintenancePolicyByEra Create(
        RailroadEra era,
        int routineInspectionCadenceDays,
        decimal repairThresholdConditionPct,
        decimal replaceThresholdConditionPct,
        decimal modernizationBudgetPct,
        decimal scrapValuePct,
        MaintenancePhilosophy maintenancePhilosophy,
        string? preferredSupplier = null,
        string? notes = null)
    {
        ValidateCadence(routineInspectionCadenceDays);
        ValidateThresholds(repairThresholdConditionPct, replaceThresholdConditionPct);
        ValidateBudgetSplit(modernizationBudgetPct, scrapValuePct);

        return new MaintenancePolicyByEra
        {
            Era = era,
            RoutineInspectionCadenceDays = routineInspectionCadenceDays,
            RepairThresholdConditionPct = repairThresholdConditionPct,
            ReplaceThresholdConditionPct = replaceThresholdConditionPct,
            ModernizationBudgetPct = modernizationBudgetPct,
            ScrapValuePct = scrapValuePct,
            MaintenancePhilosophy = maintenancePhilosophy,
            PreferredSupplier = NormaliseOptional(preferredSupplier),
            Notes = NormaliseOptional(notes),
        };
    }

    public void UpdateThresholds(decimal repairThresholdConditionPct, decimal replaceThresholdConditionPct)
    {
        ValidateThresholds(repairThresholdConditionPct, replaceThresholdConditionPct);
        RepairThresholdConditionPct = repairThresholdConditionPct;
        ReplaceThresholdConditionPct = replaceThresholdConditionPct;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateBudgetSplit(decimal modernizationBudgetPct, decimal scrapValuePct)
    {
        ValidateBudgetSplit(modernizationBudgetPct, scrapValuePct);
        ModernizationBudgetPct = modernizationBudgetPct;
        ScrapValuePct = scrapValuePct;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdatePhilosophy(MaintenancePhilosophy maintenancePhilosophy)
    {
        MaintenancePhilosophy = maintenancePhilosophy;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateRoutineCadence(int routineInspectionCadenceDays)
    {
        ValidateCadence(routineInspectionCadenceDays);
        RoutineInspectionCadenceDays = routineInspectionCadenceDays;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdatePreferredSupplier(string? preferredSupplier)
    {
        PreferredSupplier = NormaliseOptional(preferredSupplier);
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateNotes(string? notes)
    {
        Notes = NormaliseOptional(notes);
        UpdatedAt = DateTime.UtcNow;
    }

    private static void ValidateCadence(int days)
    {
        if (days <= 0)
            throw new ArgumentException("RoutineInspectionCadenceDays must be > 0", nameof(days));
    }

    private static void ValidateThresholds(decimal repair, decimal replace)
    {
        if (repair < 0m || repair > 1m)
            throw new ArgumentException("RepairThresholdConditionPct must be in [0, 1]", nameof(repair));
        if (replace < 0m || replace > 1m)
            throw new ArgumentException("ReplaceThresholdConditionPct must be in [0, 1]", nameof(replace));
        if (replace >= repair)
            throw new ArgumentException(
                "ReplaceThresholdConditionPct must be < RepairThresholdConditionPct (replace cutoff sits below repair cutoff)");
    }

    private static void ValidateBudgetSplit(decimal modernization, decimal scrap)
    {
        if (modernization < 0m || modernization > 1m)
            throw new ArgumentException("ModernizationBudgetPct must be in [0, 1]", nameof(modernization));
        if (scrap < 0m || scrap > 1m)
            throw new ArgumentException("ScrapValuePct must be in [0, 1]", nameof(scrap));
    }

    private static string? NormaliseOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
