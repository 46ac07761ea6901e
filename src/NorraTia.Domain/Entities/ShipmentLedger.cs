using System.Text.Json;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents one shipment from origin to destination. Route-tracking
/// fields such as the node IDs may be left empty.
/// </summary>
public class ShipmentLedger : BaseEntity
{
    /// <summary>
    /// Time of the shipping event.
    /// </summary>
    public DateTime OriginatedAt { get; private set; }

    /// <summary>
    /// The organization that originated the shipment.
    /// </summary>
    public Guid OriginShipperId { get; private set; }

    /// <summary>
    /// The organization that takes physical possession at terminal stop.
    /// </summary>
    public Guid DestinationConsigneeId { get; private set; }

    /// <summary>
    /// Optional HS code, trimmed and upper-cased; at most 10 characters.
    /// </summary>
    public string? HsCode { get; private set; }

    /// <summary>
    /// Manifest-filled weight in kilograms at origin.
    /// </summary>
    public decimal OriginalWeightKg { get; private set; }

    /// <summary>
    /// Manifest-filled declared value in micro-cents.
    /// </summary>
    public long OriginalValueMicroCents { get; private set; }

    /// <summary>
    /// Commodity code captured at Create, trimmed; at most 200 characters.
    /// </summary>
    public string OriginalCommodity { get; private set; } = string.Empty;

    /// <summary>
    /// Originated on Create; moves only through the Mark* and Cancel methods. Delivered,
    /// LostOrDamaged and Cancelled are terminal, so no method leaves them.
    /// </summary>
    public ShipmentStatus Status { get; private set; }

    /// <summary>
    /// NodeId where the shipment originated. Nullable because not every
    /// capture populates it.
    /// </summary>
    public Guid? OriginatedAtNodeId { get; private set; }

    /// <summary>
    /// NodeId where the shipment was marked delivered.
    /// </summary>
    public Guid? DeliveredAtNodeId { get; private set; }

    /// <summary>
    /// Time of the delivery event. Null until Status = Delivered.
    /// </summary>
    public DateTime? DeliveredAt { get; private set; }

    /// <summary>
    /// JSON-encoded list of Organization IDs that participated in the
    /// shipment. Stored as JSON rather than a join table because the
    /// query pattern is "fetch this list".
    /// </summary>
    public string ParticipatingOrganizationsJson { get; private set; } = "[]";

    /// <summary>
    /// JSON-encoded list of Layout IDs that the shipment passed through
    /// during its lifetime.
    /// </summary>
    public string ParticipatingLayoutsJson { get; private set; } = "[]";

    /// <summary>
    /// Numeric value of the PlayerInvolvement mode at the time of the last update.
    /// </summary>
    public int PlayerInvolvement { get; private set; }

    /// <summary>
    /// Retention date, kept only while the involvement is Career;
    /// cleared for any other involvement.
    /// </summary>
    public DateTime? RetentionEffectiveDate { get; private set; }

    /// <summary>
    /// Name of the EconomyMode set at QueryAffiliationAsync rollup.
    /// </summary>
    public string? PrimaryMode { get; private set; }

    // EF Core constructor.
    private ShipmentLedger() : base() { }

    /// <summary>
    /// Factory for new shipment captures. Validates business invariants
    /// before instantiating.
    /// </summary>
    public static ShipmentLedger Create(
        Guid originShipperId,
        Guid destinationConsigneeId,
        string originalCommodity,        // required, at most 200 characters
        decimal originalWeightKg,
        long originalValueMicroCents,
        IEnumerable<Guid> participatingOrganizations,
        IEnumerable<Guid> participatingLayouts,
        Guid? originatedAtNodeId = null,
        string? hsCode = null,
        DateTime? originatedAt = null,
        string? createdBy = null)
    {
        // Checks run before any state is built, so a failed Create throws ArgumentException and
        // yields no partial ledger.
        if (originShipperId == Guid.Empty)
            throw new ArgumentException("OriginShipperId is required", nameof(originShipperId));
        if (destinationConsigneeId == Guid.Empty)
            throw new ArgumentException("DestinationConsigneeId is required", nameof(destinationConsigneeId));
        if (string.IsNullOrWhiteSpace(originalCommodity))
            throw new ArgumentException("OriginalCommodity is required", nameof(originalCommodity));
        // The length limit is measured after trimming, so "  ABC  " counts as 3 characters,
        // matching what is stored.
        if (originalCommodity.Trim().Length > 200)
            throw new ArgumentException("OriginalCommodity exceeds 200 characters", nameof(originalCommodity));
        if (originalWeightKg < 0m)
            throw new ArgumentException("OriginalWeightKg cannot be negative", nameof(originalWeightKg));
        if (originalValueMicroCents < 0L)
            throw new ArgumentException("OriginalValueMicroCents cannot be negative", nameof(originalValueMicroCents));
        // The HsCode limit also uses the trimmed length; a blank or whitespace code skips the
        // check and is stored as null.
        if (!string.IsNullOrWhiteSpace(hsCode) && hsCode.Trim().Length > 10)
            throw new ArgumentException("HsCode exceeds 10 characters", nameof(hsCode));

        // Duplicates are dropped before counting, so passing the same org twice still counts as
        // one; a null sequence becomes an empty list and fails the check below.
        var orgList = participatingOrganizations?.Distinct().ToList() ?? new List<Guid>();
        // Layouts may be empty and are not checked for Guid.Empty, unlike organizations.
        var layoutList = participatingLayouts?.Distinct().ToList() ?? new List<Guid>();
        if (orgList.Count == 0)
            throw new ArgumentException("At least one participating organization is required",
                nameof(participatingOrganizations));
        // Guid.Empty values would otherwise slip through and only surface
        // on save; catch it at domain-construction time.
        if (orgList.Any(g => g == Guid.Empty))
            throw new ArgumentException("ParticipatingOrganizations cannot contain empty GUIDs",
                nameof(participatingOrganizations));

        // A five-minute future window tolerates small clock skew between client and server; any
        // earlier time, including long past, is accepted.
        var at = originatedAt ?? DateTime.UtcNow;
        if (at > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException("OriginatedAt cannot be more than 5 minutes in the future",
                nameof(originatedAt));

        // OriginatedAt and CreatedAt read the clock separately, so they can differ by a few ticks
        // when originatedAt is omitted.
        return new ShipmentLedger
        {
            OriginatedAt = at,
            OriginShipperId = originShipperId,
            DestinationConsigneeId = destinationConsigneeId,
            // Normalise at storage time so callers don't need to remember
            // and renderers can compare verbatim against expected codes.
            OriginalCommodity = originalCommodity.Trim(),
            HsCode = string.IsNullOrWhiteSpace(hsCode) ? null : hsCode.Trim().ToUpperInvariant(),
            OriginalWeightKg = originalWeightKg,
            OriginalValueMicroCents = originalValueMicroCents,
            OriginatedAtNodeId = originatedAtNodeId,
            Status = ShipmentStatus.Originated,
            ParticipatingOrganizationsJson = JsonSerializer.Serialize(orgList),
            ParticipatingLayoutsJson = JsonSerializer.Serialize(layoutList),
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy,
        };
    }

    /// <summary>Mark the shipment as in transit. From Originated / InCustody / Detained.</summary>
    public void MarkInTransit()
    {
        // InCustody and Detained can both return to InTransit; Originated can go straight to
        // InTransit.
        EnsureStatusIn(ShipmentStatus.Originated,
                       ShipmentStatus.InCustody,
                       ShipmentStatus.Detained);
        Status = ShipmentStatus.InTransit;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Mark the shipment as in a yard. From Originated / InTransit / Detained.</summary>
    public void MarkInCustody()
    {
        // Custody is reachable from Originated, InTransit or Detained, but not from another
        // terminal state.
        EnsureStatusIn(ShipmentStatus.Originated,
                       ShipmentStatus.InTransit,
                       ShipmentStatus.Detained);
        Status = ShipmentStatus.InCustody;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Mark the shipment as detained. From InTransit / InCustody.</summary>
    public void MarkDetained()
    {
        // Detention needs the shipment to be moving or held; it cannot be detained straight from
        // Originated.
        EnsureStatusIn(ShipmentStatus.InTransit, ShipmentStatus.InCustody);
        Status = ShipmentStatus.Detained;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Mark the shipment as delivered. Terminal. DeliveredAtNodeId must be
    /// provided.
    /// </summary>
    public void MarkDelivered(Guid deliveredAtNodeId, DateTime? deliveredAt = null)
    {
        // NodeId is required at the Delivered transition.
        if (deliveredAtNodeId == Guid.Empty)
            throw new ArgumentException("DeliveredAtNodeId is required", nameof(deliveredAtNodeId));
        // Delivery is allowed from every non-terminal state, so a shipment can be delivered
        // straight from Originated.
        EnsureStatusIn(ShipmentStatus.Originated, ShipmentStatus.InTransit,
                       ShipmentStatus.InCustody, ShipmentStatus.Detained);
        // The same five-minute future tolerance as OriginatedAt applies here.
        var at = deliveredAt ?? DateTime.UtcNow;
        if (at > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException("DeliveredAt cannot be more than 5 minutes in the future",
                nameof(deliveredAt));
        // Chronology guard — DeliveredAt cannot precede OriginatedAt.
        if (at < OriginatedAt)
            throw new ArgumentException(
                "DeliveredAt cannot precede OriginatedAt",
                nameof(deliveredAt));

        // Status and the delivery fields are set together only after all checks pass, so
        // DeliveredAt is non-null exactly when Status is Delivered.
        Status = ShipmentStatus.Delivered;
        DeliveredAtNodeId = deliveredAtNodeId;
        DeliveredAt = at;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Mark the shipment as lost or damaged. Terminal.</summary>
    public void MarkLostOrDamaged()
    {
        // Unlike the other transitions this is a deny-list: any non-terminal status, including
        // Originated, may become LostOrDamaged.
        if (Status == ShipmentStatus.Delivered
            || Status == ShipmentStatus.LostOrDamaged
            || Status == ShipmentStatus.Cancelled)
            throw new InvalidOperationException(
                $"Cannot mark lost/damaged from terminal status {Status}");
        Status = ShipmentStatus.LostOrDamaged;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Cancel the shipment. Terminal.</summary>
    public void Cancel()
    {
        // Same deny-list as MarkLostOrDamaged: cancel works from any non-terminal status.
        if (Status == ShipmentStatus.Delivered
            || Status == ShipmentStatus.LostOrDamaged
            || Status == ShipmentStatus.Cancelled)
            throw new InvalidOperationException(
                $"Cannot cancel from terminal status {Status}");
        Status = ShipmentStatus.Cancelled;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Append an org ID to the participating-orgs list (idempotent — duplicate
    /// calls with the same id are no-ops, since the underlying collection is
    /// backed by a JSON string and ISet semantics aren't directly available).
    /// </summary>
    public void AddParticipatingOrganization(Guid organizationId)
    {
        // The stored list is read and rewritten in full on each call, so its cost grows with list
        // length. This method does not check terminal status.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId is required", nameof(organizationId));
        var list = JsonSerializer.Deserialize<List<Guid>>(ParticipatingOrganizationsJson) ?? new List<Guid>();
        // A duplicate returns early without touching UpdatedAt, so repeat calls leave the row
        // unchanged.
        if (list.Contains(organizationId)) return;
        list.Add(organizationId);
        ParticipatingOrganizationsJson = JsonSerializer.Serialize(list);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Append a layout ID to the participating-layouts list (idempotent).</summary>
    public void AddParticipatingLayout(Guid layoutId)
    {
        // Same Guid.Empty rule as organizations, applied here even though Create accepts layout
        // lists without it.
        if (layoutId == Guid.Empty)
            throw new ArgumentException("LayoutId is required", nameof(layoutId));
        var list = JsonSerializer.Deserialize<List<Guid>>(ParticipatingLayoutsJson) ?? new List<Guid>();
        // Repeat calls return before UpdatedAt is touched, as with organizations.
        if (list.Contains(layoutId)) return;
        list.Add(layoutId);
        ParticipatingLayoutsJson = JsonSerializer.Serialize(list);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Set the involvement mode. RetentionEffectiveDate is kept only for Career.</summary>
    public void SetPlayerInvolvement(PlayerInvolvement involvement, DateTime? retentionEffectiveDate)
    {
        // Stored as the enum's integer value, so renumbering PlayerInvolvement members changes the
        // meaning of existing rows.
        PlayerInvolvement = (int)involvement;
        // Clear RetentionEffectiveDate for any involvement other than Career.
        RetentionEffectiveDate = involvement == Enums.PlayerInvolvement.Career
            ? retentionEffectiveDate
            : null;
        // UpdatedAt changes even when the same involvement is set again.
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Set the primary-mode rollup at QueryAffiliationAsync time.</summary>
    public void SetPrimaryMode(EconomyMode mode)
    {
        // Stored by enum name, so renaming an EconomyMode member breaks matching on older rows
        // while renumbering does not.
        PrimaryMode = mode.ToString();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>True when the shipping event is no longer in-flight (delivered, lost, or cancelled).</summary>
    public bool IsTerminal() =>
        Status == ShipmentStatus.Delivered
        || Status == ShipmentStatus.LostOrDamaged
        || Status == ShipmentStatus.Cancelled;

    /// <summary>
    /// The error message lists the allowed predecessors to make a rejected transition easy to
    /// diagnose.
    /// </summary>
    private void EnsureStatusIn(params ShipmentStatus[] allowed)
    {
        // No state changes happen before this check, so a rejected transition leaves the entity as
        // it was.
        if (!allowed.Contains(Status))
            throw new InvalidOperationException(
                $"Invalid status transition from {Status}; allowed predecessors: {string.Join(", ", allowed)}");
    }
}
