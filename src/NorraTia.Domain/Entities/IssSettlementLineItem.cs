using System.Text.Json;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Per-shipment line item within an <see cref="IssSettlementBatch"/>. One row per
/// shipment that contributed to the batch's settlement total. See
/// <c>Migration/docs/SPEC_26_SETTLEMENT_ENGINE_REVENUE_FLOW.md</c> §3.2.
///
/// <para>
/// Monetary columns are stored in bigint MicroCents (1 = $0.000001 USD).
/// Convert to/from display decimals only at the presentation boundary.
/// </para>
///
/// <para>
/// Line items are owned by their parent batch and frozen alongside it — once
/// the batch transitions to <see cref="IssBatchStatus.Cleared"/>, no edits to
/// individual line items are permitted. The settlement engine MUST create a
/// new batch for any correction.
/// </para>
/// </summary>
public class IssSettlementLineItem : BaseEntity, ITenantEntity
{
    /// <inheritdoc />
    public Guid OrganizationId { get; set; }

    /// <summary>FK to <see cref="IssSettlementBatch"/> (the parent batch).</summary>
    public Guid IssSettlementBatchId { get; private set; }

    /// <summary>
    /// Shipment / car-record reference (string set by the generating service;
    /// externally-meaningful references like EDI 204 shipment IDs go here verbatim).
    /// </summary>
    public string ShipmentReference { get; private set; } = string.Empty;

    /// <summary>Commodity/product code from the shipment (e.g. AAR commodity code).</summary>
    public string CommodityCode { get; private set; } = string.Empty;

    /// <summary>Gross amount in MicroCents before any deductions.</summary>
    public long GrossAmountMicroCents { get; private set; }

    /// <summary>Net amount in MicroCents after deductions and allocations (≤ Gross).</summary>
    public long NetAmountMicroCents { get; private set; }

    /// <summary>
    /// Junction-interchange fee in MicroCents included in this line item. Zero
    /// when no junction interchange applies to the underlying shipment.
    /// </summary>
    public long JunctionInterchangeFeeMicroCents { get; private set; }

    /// <summary>
    /// JSONB serialization of the rule-allocation trail: which SPEC-05 revenue
    /// rules contributed, in what order, with what amounts, and the per-recipient
    /// breakdown. Stored verbatim. Nullable until generation populates it.
    /// </summary>
    public string? RuleAllocationJson { get; private set; }

    /// <summary>
    /// SPEC-04 §6.6.2 per-line-item settlement category — the ledger
    /// <c>RoleTotalsJson</c> rolls this up by category. Nullable: historical
    /// (pre-ledger) rows carry no category.
    /// </summary>
    public SettlementCategory? Category { get; private set; }

    // SPEC-04 §6.4.3 remaining read model shape — optional identifying fields
    // per line item. Populated by the ledger-batch builder when the source
    // line is tied to a per-shipment leg; left unset on aggregate lines.

    /// <summary>
    /// Optional UUID reference to the originating <c>Shipment</c> row.
    /// Nullable — EDI-history lines only carry a free-form
    /// <see cref="ShipmentReference"/> string.
    /// </summary>
    public Guid? ShipmentLegId { get; private set; }

    /// <summary>
    /// For EF only; Create runs the string, amount and JSON checks.
    /// </summary>
    private IssSettlementLineItem() { } // EF

    /// <summary>
    /// Construct a new line item under <paramref name="issSettlementBatchId"/>.
    /// </summary>
    public static IssSettlementLineItem Create(
        Guid organizationId,
        Guid issSettlementBatchId,
        string shipmentReference,
        string commodityCode,
        long grossAmountMicroCents,
        long netAmountMicroCents,
        long junctionInterchangeFeeMicroCents = 0,
        string? ruleAllocationJson = null,
        string? createdBy = null,
        SettlementCategory? category = null,
        Guid? shipmentLegId = null)
    {
        // OrganizationId is not checked and is not compared with the parent batch's tenant.
        if (issSettlementBatchId == Guid.Empty)
        {
            throw new ArgumentException(
                "IssSettlementBatchId is required",
                nameof(issSettlementBatchId));
        }

        // Length limits apply to the trimmed value, and the trimmed value is what gets stored.
        ValidateRequired(shipmentReference, nameof(shipmentReference), maxLength: 50);
        ValidateRequired(commodityCode, nameof(commodityCode), maxLength: 20);
        // Net may be negative: only gross and fee have a floor. Example: gross 1,000,000 and net
        // -500 pass, and the batch total then rejects only a negative sum.
        ValidateAmounts(grossAmountMicroCents, netAmountMicroCents, junctionInterchangeFeeMicroCents);
        ValidateRuleAllocationJson(ruleAllocationJson);

        // Commodity codes are upper-cased with the invariant culture, so "abc" and "ABC" are
        // stored the same way.
        return new IssSettlementLineItem
        {
            OrganizationId = organizationId,
            IssSettlementBatchId = issSettlementBatchId,
            ShipmentReference = shipmentReference.Trim(),
            CommodityCode = commodityCode.Trim().ToUpperInvariant(),
            GrossAmountMicroCents = grossAmountMicroCents,
            NetAmountMicroCents = netAmountMicroCents,
            JunctionInterchangeFeeMicroCents = junctionInterchangeFeeMicroCents,
            RuleAllocationJson = NormaliseOptional(ruleAllocationJson),
            Category = category,
            ShipmentLegId = shipmentLegId,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy,
        };
    }

    /// <summary>
    /// Set the SPEC-04 §6.6.2 settlement category — the controlled
    /// vocabulary used by the ledger builder to bucket the item before
    /// computing <c>RoleTotalsJson</c>.
    /// </summary>
    public void SetCategory(SettlementCategory category)
    {
        // Can be called at any time; the parent batch's mutability is not checked here.
        Category = category;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update monetary fields after generation. Used by the generation service
    /// while building line items; not meant for use after the parent
    /// batch clears (callers must check <see cref="IssSettlementBatch.IsMutable"/>).
    /// </summary>
    public void UpdateAmounts(long grossAmountMicroCents, long netAmountMicroCents, long junctionInterchangeFeeMicroCents)
    {
        // Validation runs before assignment, so a rejected update leaves all three amounts
        // unchanged. The parent batch total is not recomputed.
        ValidateAmounts(grossAmountMicroCents, netAmountMicroCents, junctionInterchangeFeeMicroCents);

        GrossAmountMicroCents = grossAmountMicroCents;
        NetAmountMicroCents = netAmountMicroCents;
        JunctionInterchangeFeeMicroCents = junctionInterchangeFeeMicroCents;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update the rule-allocation JSON. Same generation-only caveat as
    /// <see cref="UpdateAmounts"/>.
    /// </summary>
    public void UpdateRuleAllocation(string? ruleAllocationJson)
    {
        // Whitespace-only input is stored as null, which clears any earlier allocation.
        ValidateRuleAllocationJson(ruleAllocationJson);
        RuleAllocationJson = NormaliseOptional(ruleAllocationJson);
        UpdatedAt = DateTime.UtcNow;
    }

    private static void ValidateRequired(string value, string paramName, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{paramName} is required", paramName);
        }

        if (value.Trim().Length > maxLength)
        {
            throw new ArgumentException(
                $"{paramName} exceeds {maxLength} characters",
                paramName);
        }
    }

    private static void ValidateAmounts(long gross, long net, long junctionFee)
    {
        if (gross < 0)
        {
            throw new ArgumentException(
                "GrossAmountMicroCents cannot be negative",
                nameof(gross));
        }

        if (junctionFee < 0)
        {
            throw new ArgumentException(
                "JunctionInterchangeFeeMicroCents cannot be negative",
                nameof(junctionFee));
        }

        // Net equal to gross is allowed. The fee is not compared with gross or net.
        if (net > gross)
        {
            throw new ArgumentException(
                "NetAmountMicroCents cannot exceed GrossAmountMicroCents",
                nameof(net));
        }
    }

    private static void ValidateRuleAllocationJson(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return; // null/empty is allowed — populated by generator later
        }

        try
        {
            // Parsing is used only for validation; the original string, trimmed, is what gets
            // stored.
            using var doc = JsonDocument.Parse(value);
            // This ArgumentException is thrown inside the try but passes through, because the
            // catch handles JsonException only.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException(
                    "RuleAllocationJson must be a JSON object",
                    nameof(value));
            }
        }
        catch (JsonException ex)
        {
            throw new ArgumentException(
                "RuleAllocationJson must be well-formed JSON: " + ex.Message,
                nameof(value));
        }
    }

    /// <summary>
    /// Maps empty or whitespace to null, so the column never holds a blank string.
    /// </summary>
    private static string? NormaliseOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
