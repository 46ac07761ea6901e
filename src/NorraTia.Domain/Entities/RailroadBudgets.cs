using NorraTia.SharedKernel;
using System;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Quarterly budget envelope for a railroad's training program.
/// One row per (railroad, fiscal quarter). Carries six named spend
/// buckets (Operations / Maintenance / Capital / Personnel / LLM
/// / Contingency) plus a status lifecycle (Active → Frozen → Closed).
///
/// All monetary values are stored in microcents as a long. This
/// sidesteps floating-
/// point rounding and decimal/double serialization issues that
/// would otherwise arise from arithmetic on dollar amounts —
/// allocations and spend records are both stored in the same unit
/// so SUM invariants hold exactly. Display-side conversion lives in
/// the application layer.
///
/// Lifecycle
///   Open(railroadId, fiscalQuarter)        → Active budget, all buckets zero.
///   SetAllocations(...)                    → assigns six bucket allocations.
///   ApplySpendDelta(bucket, delta)         → curator-side spend signal;
///                                            future ProofOfWork will
///                                            route through this once
///                                            an attribution
///                                            dimension exists.
///   SetConfig(json)                        → per-state knobs (alert
///                                            threshold, burst days,
///                                            recency window).
///   IsOverThreshold(threshold)             → query predicate the alert
///                                            job uses.
///   Freeze() / Resume() / Close()          → lifecycle transitions
///                                            for fiscal-quarter close.
///
/// Important: this entity INTENTIONALLY does NOT subscribe to
/// ProofOfWorkCreatedEvent / ProofOfWorkUpdatedEvent. Until a
/// budget-attribution dimension is added to ProofOfWork,
/// any "spend signal" is a blunt aggregate that would misrepresent
/// what each bucket actually paid for. The minimal manual curation in
/// ApplySpendDelta is the current path.
/// </summary>
public class RailroadBudgets : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Owning organization. Budgets are tenant-scoped via the same
    /// interceptor + query-filter pattern as NorraTia's other
    /// tenant entities. For now one railroad maps to one organization
    /// (RailroadBudgets is RR-scoped, not org-scoped only); the org
    /// FK is preserved so cross-tenant queries still see a clean row
    /// per RR without having to join through Railroad → Organization.
    /// </summary>
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Together with FiscalQuarter this is meant to identify one row. Nothing in this class
    /// enforces that uniqueness.
    /// </summary>
    public Guid RailroadId { get; private set; }

    /// <summary>
    /// Fiscal quarter in YYYY-Qn form (e.g., "2026-Q2"). One row per
    /// (RailroadId, FiscalQuarter). Stored as string rather than a
    /// DateOnly pair so customers running a 4-4-5 retail quarter or
    /// internal NYSE-style quarter can override the boundaries
    /// without schema change (boundaries set via the Configuration
    /// API once its UI lands; calendar entries derive from
    /// the quarter string when no override is set).
    /// </summary>
    public string FiscalQuarter { get; private set; } = string.Empty;

    // Six budget buckets — store separately rather than as JSON so
    // SUM-style queries (total allocated, total spent) are cheap and
    // indexable. Allocations are caps; spent is the running assertion.
    // All have a default of 0 until SetAllocations() / ApplySpendDelta()
    // are called the first time.
    public long OperationsBudgetMicroCents { get; private set; }
    public long MaintenanceBudgetMicroCents { get; private set; }
    public long CapitalBudgetMicroCents { get; private set; }
    public long PersonnelBudgetMicroCents { get; private set; }
    public long LlmBudgetMicroCents { get; private set; }
    public long ContingencyBudgetMicroCents { get; private set; }

    public long OperationsSpentMicroCents { get; private set; }
    public long MaintenanceSpentMicroCents { get; private set; }
    public long CapitalSpentMicroCents { get; private set; }
    public long PersonnelSpentMicroCents { get; private set; }
    public long LlmSpentMicroCents { get; private set; }
    public long ContingencySpentMicroCents { get; private set; }

    public BudgetStatus Status { get; private set; }

    /// <summary>
    /// Free-form JSON knob bag — alert threshold, native-tool burst
    /// day window, ProofOfWork recency window. Allowed keys are
    /// documented in CLAUDE.md's Track C4 spec
    /// (<c>BudgetAlertThresholdFraction</c>,
    /// <c>BudgetBurstWindowDays</c>,
    /// <c>ProofOfWorkRecencyWindowDays</c>). Stored as a string because
    /// there is no enumerated set of supported keys and a typed
    /// table-per-knob schema would blow up the surface for what
    /// will be a small handful of values.
    /// </summary>
    public string? ConfigJson { get; private set; }

    private RailroadBudgets() { } // For EF Core

    /// <summary>
    /// Open a new active budget for the (railroad, fiscalQuarter).
    /// All buckets start at zero; allocations land via
    /// SetAllocations() and spend lands via ApplySpendDelta().
    /// </summary>
    public static RailroadBudgets Open(
        Guid organizationId,
        Guid railroadId,
        string fiscalQuarter,
        string? createdBy = null)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId is required", nameof(organizationId));
        if (railroadId == Guid.Empty)
            throw new ArgumentException("RailroadId is required", nameof(railroadId));
        // Quarter validation runs before construction, so a malformed quarter never produces an
        // entity.
        ValidateFiscalQuarter(fiscalQuarter);

        return new RailroadBudgets
        {
            OrganizationId = organizationId,
            RailroadId = railroadId,
            FiscalQuarter = fiscalQuarter,
            Status = BudgetStatus.Active,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// Assigns the six spend-bucket allocations. Each is in
    /// microcents. Caller
    /// (curator service) provides the dollar→microcent conversion.
    /// </summary>
    public void SetAllocations(
        long operationsBudgetMicroCents,
        long maintenanceBudgetMicroCents,
        long capitalBudgetMicroCents,
        long personnelBudgetMicroCents,
        long llmBudgetMicroCents,
        long contingencyBudgetMicroCents)
    {
        // The status check runs before validation, so a Frozen or Closed budget throws
        // InvalidOperationException even when the arguments are also invalid.
        EnsureMutable();
        // All six values are checked before any is assigned, so a bad value leaves every
        // allocation unchanged.
        ValidateNonNegativeAllocations(
            operationsBudgetMicroCents,
            maintenanceBudgetMicroCents,
            capitalBudgetMicroCents,
            personnelBudgetMicroCents,
            llmBudgetMicroCents,
            contingencyBudgetMicroCents);

        // Allocations are replaced, not added. They are never compared with spend, so setting an
        // allocation below current spend is allowed.
        OperationsBudgetMicroCents = operationsBudgetMicroCents;
        MaintenanceBudgetMicroCents = maintenanceBudgetMicroCents;
        CapitalBudgetMicroCents = capitalBudgetMicroCents;
        PersonnelBudgetMicroCents = personnelBudgetMicroCents;
        LlmBudgetMicroCents = llmBudgetMicroCents;
        ContingencyBudgetMicroCents = contingencyBudgetMicroCents;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Records a spend delta against one of the six buckets. Positive
    /// deltas accumulate spend; negative deltas credit (e.g., a refund
    /// or invoice correction). Spending past zero on a bucket is a
    /// finance error and throws — callers should reconcile through
    /// the curator-facing InvoiceReconciliation flow rather than
    /// pushing negative spend through here.
    ///
    /// NOTE: callers responsible for double-checking that the spend
    /// matches an actual invoice (or other approved source). A
    /// native-tool throttle once proposed wiring LLM-call invocations
    /// directly into LlmSpentMicroCents but the
    /// `_logOnly` shadow-only pilot flagged the coupling: shadow-mode
    /// classifier invocations should not consume real spend headroom.
    /// Decision: route LLM spend through invoice reconciliation
    /// only.
    /// </summary>
    public void ApplySpendDelta(BudgetBucket bucket, long deltaMicroCents)
    {
        // Spend writes are rejected unless the budget is Active.
        EnsureMutable();

        // Only the chosen bucket changes. If ApplyDelta throws, the bucket keeps its old value and
        // UpdatedAt is not touched.
        switch (bucket)
        {
            case BudgetBucket.Operations:
                OperationsSpentMicroCents = ApplyDelta(OperationsSpentMicroCents, deltaMicroCents, "Operations");
                break;
            case BudgetBucket.Maintenance:
                MaintenanceSpentMicroCents = ApplyDelta(MaintenanceSpentMicroCents, deltaMicroCents, "Maintenance");
                break;
            case BudgetBucket.Capital:
                CapitalSpentMicroCents = ApplyDelta(CapitalSpentMicroCents, deltaMicroCents, "Capital");
                break;
            case BudgetBucket.Personnel:
                PersonnelSpentMicroCents = ApplyDelta(PersonnelSpentMicroCents, deltaMicroCents, "Personnel");
                break;
            case BudgetBucket.Llm:
                LlmSpentMicroCents = ApplyDelta(LlmSpentMicroCents, deltaMicroCents, "Llm");
                break;
            case BudgetBucket.Contingency:
                ContingencySpentMicroCents = ApplyDelta(ContingencySpentMicroCents, deltaMicroCents, "Contingency");
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(bucket), bucket, "Unknown budget bucket");
        }

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets or clears the per-state config JSON. Validates the input
    /// as parseable JSON when non-empty so callers don't store
    /// garbage that downstream consumers (alert thresholds, ProofOfWork
    /// recency windows) can't read. Pass null/empty to clear.
    /// </summary>
    public void SetConfig(string? configJson)
    {
        // Null, empty and whitespace-only input all clear the config. Clearing is allowed in any
        // status, because EnsureMutable is not called here.
        if (string.IsNullOrWhiteSpace(configJson))
        {
            ConfigJson = null;
            UpdatedAt = DateTime.UtcNow;
            return;
        }

        // The trimmed text is what gets stored, so surrounding whitespace is never persisted.
        var trimmed = configJson.Trim();
        try
        {
            // The ArgumentException for a non-object root is not a JsonException, so it passes
            // through the catch unchanged. Arrays and scalars such as "[1]" or "5" are rejected.
            using var doc = JsonDocument.Parse(trimmed);
            // Per-state config is a free-form JSON bag — not prescribing
            // typed properties yet because the supported-key set is
            // still in flux as the configuration UI lands. We just require
            // valid JSON (caught by the JsonException below).
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new ArgumentException(
                    "ConfigJson must be a JSON object", nameof(configJson));
        }
        catch (JsonException ex)
        {
            throw new ArgumentException(
                $"ConfigJson must be valid JSON: {ex.Message}", nameof(configJson), ex);
        }

        ConfigJson = trimmed;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Marks the budget as Frozen. Frozen budgets stop accepting
    /// allocations and spend writes but remain queryable. Frozen →
    /// Active is allowed (Resume()); Frozen → Closed is allowed
    /// (Close()); Closed is terminal.
    /// </summary>
    public void Freeze()
    {
        // Only Active can become Frozen. Freezing an already-Frozen budget throws.
        if (Status != BudgetStatus.Active)
            throw new InvalidOperationException(
                $"Only an Active budget may be frozen; current status is {Status}");
        Status = BudgetStatus.Frozen;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Resume()
    {
        // Resume is the only path from Frozen back to Active.
        if (Status != BudgetStatus.Frozen)
            throw new InvalidOperationException(
                $"Only a Frozen budget may be resumed; current status is {Status}");
        Status = BudgetStatus.Active;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Close()
    {
        // Close is accepted from both Active and Frozen. Once Closed, no transition or mutation
        // succeeds.
        if (Status == BudgetStatus.Closed)
            throw new InvalidOperationException("Budget is already closed");
        Status = BudgetStatus.Closed;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns true when total spent across all six buckets is at or
    /// above the threshold fraction of total allocation. The caller
    /// decides what threshold to apply (see the
    /// <c>BudgetAlertThresholdFraction</c> config key).
    /// </summary>
    public bool IsOverThreshold(double thresholdFraction)
    {
        if (thresholdFraction < 0)
            throw new ArgumentException("thresholdFraction must be non-negative", nameof(thresholdFraction));

        // The sum of six longs can overflow if the allocations are extreme.
        long totalAllocated = OperationsBudgetMicroCents
            + MaintenanceBudgetMicroCents
            + CapitalBudgetMicroCents
            + PersonnelBudgetMicroCents
            + LlmBudgetMicroCents
            + ContingencyBudgetMicroCents;
        // With nothing allocated this always returns false, even when spend is non-zero, which
        // also avoids dividing by zero.
        if (totalAllocated <= 0) return false;

        long totalSpent = OperationsSpentMicroCents
            + MaintenanceSpentMicroCents
            + CapitalSpentMicroCents
            + PersonnelSpentMicroCents
            + LlmSpentMicroCents
            + ContingencySpentMicroCents;

        // Example: 750 spent against 1000 allocated gives 0.75. A threshold of 0.75 then returns
        // true, because the comparison is inclusive. A threshold of 0 returns true whenever
        // something is allocated.
        return (double)totalSpent / totalAllocated >= thresholdFraction;
    }

    private void EnsureMutable()
    {
        if (Status != BudgetStatus.Active)
            throw new InvalidOperationException(
                $"Cannot mutate budget in status {Status}; only Active budgets accept changes");
    }

    private static long ApplyDelta(long current, long delta, string bucketName)
    {
        // Positive deltas have no cap against the allocation, so spend may exceed the bucket's
        // budget. Only going below zero is refused.
        var result = current + delta;
        if (result < 0)
            throw new InvalidOperationException(
                $"Spend delta would drive {bucketName} below zero (current: {current}, delta: {delta})");
        return result;
    }

    private static void ValidateNonNegativeAllocations(
        long ops, long maint, long cap, long pers, long llm, long cont)
    {
        if (ops < 0) throw new ArgumentException("OperationsBudgetMicroCents must be non-negative", nameof(ops));
        if (maint < 0) throw new ArgumentException("MaintenanceBudgetMicroCents must be non-negative", nameof(maint));
        if (cap < 0) throw new ArgumentException("CapitalBudgetMicroCents must be non-negative", nameof(cap));
        if (pers < 0) throw new ArgumentException("PersonnelBudgetMicroCents must be non-negative", nameof(pers));
        if (llm < 0) throw new ArgumentException("LlmBudgetMicroCents must be non-negative", nameof(llm));
        if (cont < 0) throw new ArgumentException("ContingencyBudgetMicroCents must be non-negative", nameof(cont));
    }

    private static void ValidateFiscalQuarter(string fiscalQuarter)
    {
        if (string.IsNullOrWhiteSpace(fiscalQuarter))
            throw new ArgumentException("FiscalQuarter is required", nameof(fiscalQuarter));
        if (!FiscalQuarterPattern.IsMatch(fiscalQuarter))
            throw new ArgumentException(
                $"FiscalQuarter '{fiscalQuarter}' must match the pattern YYYY-Qn (e.g., 2026-Q2)",
                nameof(fiscalQuarter));
    }

    /// <summary>
    /// The pattern accepts years 1000 to 2999 and quarters 1 to 4, and the match is case-sensitive,
    /// so "2026-q2" fails. The ^ and $ anchors reject any surrounding text.
    /// </summary>
    private static readonly Regex FiscalQuarterPattern = new(
        @"^[12]\d{3}-Q[1-4]$",
        RegexOptions.Compiled);
}
