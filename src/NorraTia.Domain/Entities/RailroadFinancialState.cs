using System;
using System.Text.RegularExpressions;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Quarterly financial snapshot for a railroad organization. One row = one fiscal quarter.
///
/// Money is <see cref="long"/> MicroCents (1 cent = 1,000,000 MicroCents), so a $5,000,000
/// quarterly loss is <c>-50_000_000_000_000L</c> — comfortably under the 9.22e18 long ceiling.
///
///   - <see cref="OperatingRatioBasisPoints"/> uses basis points (1 basis point = 0.01%)
///     so a 78.45% ratio is 7845 — no float drift, fits in a <see cref="short"/>.
///   - <see cref="FiscalQuarter"/> uses the YYYY-Q# string convention (e.g. "2026-Q2").
///   - <see cref="Status"/> is the close-cycle state (<see cref="FinancialStateStatus"/>):
///     Closed by <see cref="Close"/>, Restated via <see cref="Restate"/>, closed again via
///     <see cref="ReClose"/>.
///   - <see cref="ClosedAt"/> nulls on Restated. A subsequent <see cref="ReClose"/> re-stamps it.
/// </summary>
public class RailroadFinancialState : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public Guid RailroadId { get; private set; }
    public string FiscalQuarter { get; private set; } = string.Empty;   // e.g. "2026-Q2"
    /// <summary>Era at the time of the quarter, stored on the row itself.</summary>
    public RailroadEra Era { get; private set; }

    // ------------------------------------------------------------------
    // Income Statement (MicroCents)
    // ------------------------------------------------------------------
    public long RevenueMicroCents { get; private set; }
    public long OperatingExpenseMicroCents { get; private set; }
    public long MaintenanceExpenseMicroCents { get; private set; }
    public long DepreciationMicroCents { get; private set; }
    public long InterestExpenseMicroCents { get; private set; }
    public long TaxExpenseMicroCents { get; private set; }
    public long NetIncomeMicroCents { get; private set; }

    // ------------------------------------------------------------------
    // Balance Sheet (MicroCents)
    // ------------------------------------------------------------------
    public long CashEquivalentsMicroCents { get; private set; }
    public long AccountsReceivableMicroCents { get; private set; }
    public long EquipmentValueMicroCents { get; private set; }
    public long AccountsPayableMicroCents { get; private set; }
    public long DebtMicroCents { get; private set; }
    public long EquityMicroCents { get; private set; }

    // ------------------------------------------------------------------
    // Efficiency ratios (basis points; null until Close)
    // ------------------------------------------------------------------
    public short? OperatingRatioBasisPoints { get; private set; }

    public DateTime OpenedAt { get; private set; }
    public DateTime? ClosedAt { get; private set; }
    public FinancialStateStatus Status { get; private set; }

    private RailroadFinancialState() { }

    /// <summary>Opens a new quarter.</summary>
    public static RailroadFinancialState Open(
        Guid organizationId,
        Guid railroadId,
        string fiscalQuarter,
        RailroadEra era,
        DateTime? openedAt = null,
        string? createdBy = null)
    {
        // Tenant and railroad IDs must be non-empty; the quarter string is checked against YYYY-Qn
        // before anything is built.
        if (organizationId == Guid.Empty)      throw new ArgumentException("OrganizationId is required", nameof(organizationId));
        if (railroadId == Guid.Empty)          throw new ArgumentException("RailroadId is required",    nameof(railroadId));
        ValidateFiscalQuarter(fiscalQuarter);

        // With no openedAt given, the current UTC time is used.
        var opened = openedAt ?? DateTime.UtcNow;
        // A 5-minute grace allows for small clock differences between caller and server; anything
        // further ahead is rejected.
        if (opened > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException("OpenedAt cannot be more than 5 minutes in the future", nameof(openedAt));

        return new RailroadFinancialState
        {
            OrganizationId = organizationId,
            RailroadId = railroadId,
            FiscalQuarter = fiscalQuarter,
            Era = era,
            OpenedAt = opened,
            Status = FinancialStateStatus.Open,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>Apply accruals as deltas against the running totals and recompute net income.</summary>
    public void ApplyIncomeStatementDeltas(
        long revenueDelta = 0,
        long operatingExpenseDelta = 0,
        long maintenanceExpenseDelta = 0,
        long depreciationDelta = 0,
        long interestExpenseDelta = 0,
        long taxExpenseDelta = 0)
    {
        EnsureOpen();
        // Each value is a delta added to the running total, not a replacement, so applying the
        // same call twice counts it twice.
        RevenueMicroCents            += revenueDelta;
        OperatingExpenseMicroCents   += operatingExpenseDelta;
        MaintenanceExpenseMicroCents += maintenanceExpenseDelta;
        DepreciationMicroCents       += depreciationDelta;
        InterestExpenseMicroCents    += interestExpenseDelta;
        TaxExpenseMicroCents         += taxExpenseDelta;
        // Net income is recomputed in full from the six totals on every call, never adjusted
        // incrementally. Example: revenue 10 minus expenses 3+2+1+1+1 gives 2.
        NetIncomeMicroCents          = RevenueMicroCents - OperatingExpenseMicroCents
                                     - MaintenanceExpenseMicroCents - DepreciationMicroCents
                                     - InterestExpenseMicroCents - TaxExpenseMicroCents;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Point-in-time balance sheet snapshot — overwrites the prior values rather than
    /// accruing, because the balance sheet is a current-state picture (cash/equipment/debt
    /// don't compound week-over-week the way revenue/expense line items do).</summary>
    public void SnapshotBalanceSheet(
        long cashEquivalentsMicroCents,
        long accountsReceivableMicroCents,
        long equipmentValueMicroCents,
        long accountsPayableMicroCents,
        long debtMicroCents)
    {
        EnsureOpen();
        CashEquivalentsMicroCents    = cashEquivalentsMicroCents;
        AccountsReceivableMicroCents = accountsReceivableMicroCents;
        EquipmentValueMicroCents     = equipmentValueMicroCents;
        AccountsPayableMicroCents    = accountsPayableMicroCents;
        DebtMicroCents               = debtMicroCents;
        // Equity is derived as assets minus liabilities. Example: cash 5 + receivables 2 +
        // equipment 10 - payables 3 - debt 4 = 10.
        EquityMicroCents             = cashEquivalentsMicroCents + accountsReceivableMicroCents
                                     + equipmentValueMicroCents  - accountsPayableMicroCents
                                     - debtMicroCents;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Seal the quarter — no further mutations allowed. Stamps the point-in-time
    /// OperatingRatio basis points and ClosedAt timestamp.
    /// </summary>
    public void Close(DateTime? closedAt = null)
    {
        EnsureOpen();
        // The same 5-minute future limit as Open applies, and the close time may not fall before
        // OpenedAt.
        var closed = closedAt ?? DateTime.UtcNow;
        if (closed > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException("ClosedAt cannot be more than 5 minutes in the future", nameof(closedAt));
        if (closed < OpenedAt)
            throw new ArgumentException("ClosedAt cannot precede OpenedAt", nameof(closedAt));

        // The ratio is frozen at close from revenue and operating expense only; maintenance,
        // depreciation, interest and tax are not part of it.
        OperatingRatioBasisPoints = ComputeOperatingRatioBasisPoints(
            RevenueMicroCents, OperatingExpenseMicroCents);

        ClosedAt = closed;
        Status = FinancialStateStatus.Closed;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Transitions a Closed quarter to Restated, null-ing OperatingRatio + ClosedAt
    /// until <see cref="ReClose"/> is called.
    /// </summary>
    public void Restate()
    {
        if (Status != FinancialStateStatus.Closed)
            throw new InvalidOperationException($"Only a Closed quarter may be restated; current status is {Status}");
        Status = FinancialStateStatus.Restated;
        // ClosedAt and the ratio are cleared so that a restated quarter never shows values from
        // its earlier close.
        ClosedAt = null;
        OperatingRatioBasisPoints = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Re-closes a Restated quarter — re-runs the close math.</summary>
    public void ReClose(DateTime? closedAt = null)
    {
        // Only Restated can move to Closed here; Close handles the first close separately.
        if (Status != FinancialStateStatus.Restated)
            throw new InvalidOperationException($"Only a Restated quarter may be re-closed; current status is {Status}");
        var closed = closedAt ?? DateTime.UtcNow;
        if (closed > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException("ClosedAt cannot be more than 5 minutes in the future", nameof(closedAt));
        if (closed < OpenedAt)
            throw new ArgumentException("ClosedAt cannot precede OpenedAt", nameof(closedAt));

        // The close math is rerun on the current totals, so any changes made while restated are
        // reflected in the ratio.
        OperatingRatioBasisPoints = ComputeOperatingRatioBasisPoints(
            RevenueMicroCents, OperatingExpenseMicroCents);

        ClosedAt = closed;
        Status = FinancialStateStatus.Closed;
        UpdatedAt = DateTime.UtcNow;
    }

    private void EnsureOpen()
    {
        if (Status != FinancialStateStatus.Open && Status != FinancialStateStatus.Restated)
            throw new InvalidOperationException($"Cannot mutate a {Status} quarter; reopen via Restate() first");
    }

    // ---------------------------------------------------------------------
    // Ratios
    // ---------------------------------------------------------------------
    internal static short? ComputeOperatingRatioBasisPoints(long revenueMicroCents, long opExMicroCents)
    {
        // Zero or negative revenue gives null rather than dividing by zero or producing a negative
        // ratio.
        if (revenueMicroCents <= 0L) return null;
        // Example: opex 7845 over revenue 10000 times 10000 gives 7845 basis points (78.45%).
        // Midpoints round away from zero.
        var ratioBps = (long)Math.Round(
            (double)opExMicroCents / revenueMicroCents * 10000.0,
            MidpointRounding.AwayFromZero);
        // The value is clamped to 0..10000, so opex above revenue is stored as 10000 (100%); this
        // keeps the cast to short in range.
        return (short)Math.Clamp(ratioBps, 0L, 10000L);
    }

    private static void ValidateFiscalQuarter(string fiscalQuarter)
    {
        if (string.IsNullOrWhiteSpace(fiscalQuarter))
            throw new ArgumentException("FiscalQuarter is required", nameof(fiscalQuarter));
        if (!FiscalQuarterPattern.IsMatch(fiscalQuarter))
            throw new ArgumentException(
                "FiscalQuarter '" + fiscalQuarter + "' must match the pattern YYYY-Qn (e.g., 2026-Q2)",
                nameof(fiscalQuarter));
    }

    /// <summary>
    /// Accepts years 1000-2999 and quarters Q1-Q4 only, for example "2026-Q2"; "2026-Q5" and
    /// "26-Q2" are rejected.
    /// </summary>
    private static readonly Regex FiscalQuarterPattern =
        new(@"^[12]\d{3}-Q[1-4]$", RegexOptions.Compiled);
}
