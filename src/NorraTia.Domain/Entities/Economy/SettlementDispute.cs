namespace NorraTia.Domain.Entities.Economy;

using NorraTia.SharedKernel;

/// <summary>
/// A SECOND org's formal objection to a specific settlement line (spec §8.3). One open
/// dispute per line; resolution is a batch-owner decision. Disputes are captured + resolved here;
/// the owner-side challenge/resolve/"revised, please re-review" UX builds on them.
/// </summary>
public class SettlementDispute : BaseEntity
{
    /// <summary>The disputed line item (owner core pays the pact partner for one sealed batch).</summary>
    public Guid IssSettlementLineItemId { get; private set; }

    /// <summary>Denormalized batch pointer — no DB hop just to scope by batch.</summary>
    public Guid IssSettlementBatchId { get; private set; }

    /// <summary>The org raising the dispute (not the batch owner).</summary>
    public Guid RaisedByOrganizationId { get; private set; }

    /// <summary>Denormalized capture-time owner-core snapshot — so GetForPartnerCore can list
    /// disputes addressed to a counterparty without an IssSettlementBatch join.</summary>
    public Guid BatchOwnerOrganizationId { get; private set; }

    /// <summary>
    /// Stored trimmed; the 50-character limit applies after trimming, so surrounding whitespace
    /// does not count.
    /// </summary>
    public string Reason { get; private set; } = string.Empty;
    public string? Note { get; private set; }

    /// <summary>
    /// The initializer gives Pending even for rows EF materialises without a status.
    /// </summary>
    public string Status { get; private set; } = SettlementDisputeStatus.Pending.ToString();

    public DateTime RaisedAt { get; private set; }
    public DateTime? ResolvedAt { get; private set; }
    /// <summary>Local part of the resolving user's DomainEmail (§8.6 writeable-executor attribution).</summary>
    public string? ResolvedBy { get; private set; }
    public string? ResolutionNote { get; private set; }

    /// <summary>
    /// Status compares as a string, so it depends on SettlementDisputeStatus member names staying
    /// stable.
    /// </summary>
    public bool IsOpen => Status == SettlementDisputeStatus.Pending.ToString();

    private SettlementDispute() { } // EF Core

    public static SettlementDispute Create(
        Guid issSettlementLineItemId,
        Guid issSettlementBatchId,
        Guid raisedByOrganizationId,
        Guid batchOwnerOrganizationId,
        string reason,
        string? note,
        string? createdBy = null)
    {
        if (issSettlementLineItemId == Guid.Empty)
            throw new ArgumentException("IssSettlementLineItemId is required", nameof(issSettlementLineItemId));
        if (issSettlementBatchId == Guid.Empty)
            throw new ArgumentException("IssSettlementBatchId is required", nameof(issSettlementBatchId));
        if (raisedByOrganizationId == Guid.Empty)
            throw new ArgumentException("RaisedByOrganizationId is required", nameof(raisedByOrganizationId));
        if (batchOwnerOrganizationId == Guid.Empty)
            throw new ArgumentException("BatchOwnerOrganizationId is required", nameof(batchOwnerOrganizationId));
        // A dispute needs two distinct orgs; an owner cannot dispute its own batch.
        if (raisedByOrganizationId == batchOwnerOrganizationId)
            throw new ArgumentException("A dispute is between two distinct orgs (raiser != owner)", nameof(raisedByOrganizationId));
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("Reason is required", nameof(reason));
        if (reason.Trim().Length > 50)
            throw new ArgumentException("Reason exceeds 50 characters", nameof(reason));
        // Whitespace-only notes pass this check and are then stored as null.
        if (note is not null && note.Trim().Length > 1000)
            throw new ArgumentException("Note exceeds 1000 characters", nameof(note));

        return new SettlementDispute
        {
            IssSettlementLineItemId = issSettlementLineItemId,
            IssSettlementBatchId = issSettlementBatchId,
            RaisedByOrganizationId = raisedByOrganizationId,
            BatchOwnerOrganizationId = batchOwnerOrganizationId,
            Reason = reason.Trim(),
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            Status = SettlementDisputeStatus.Pending.ToString(),
            RaisedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    public void Accept(string resolvedBy, string? resolutionNote) =>
        Resolve(SettlementDisputeStatus.Accepted, resolvedBy, resolutionNote);

    public void Reject(string resolvedBy, string? resolutionNote) =>
        Resolve(SettlementDisputeStatus.Rejected, resolvedBy, resolutionNote);

    /// <summary>
    /// A withdrawal records no resolver or note.
    /// </summary>
    public void Withdraw() =>
        Resolve(SettlementDisputeStatus.Withdrawn, null, null);

    private void Resolve(SettlementDisputeStatus status, string? resolvedBy, string? resolutionNote)
    {
        // Only a Pending dispute can be resolved; a second Accept, Reject or Withdraw throws and
        // leaves the first outcome in place.
        if (Status != SettlementDisputeStatus.Pending.ToString())
            throw new InvalidOperationException($"Dispute already resolved ({Status}).");
        if (resolutionNote is not null && resolutionNote.Trim().Length > 1000)
            throw new ArgumentException("ResolutionNote exceeds 1000 characters", nameof(resolutionNote));

        Status = status.ToString();
        // resolvedBy is stored without checks, so Accept and Reject accept null or empty here.
        ResolvedBy = resolvedBy;
        ResolutionNote = string.IsNullOrWhiteSpace(resolutionNote) ? null : resolutionNote.Trim();
        ResolvedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
