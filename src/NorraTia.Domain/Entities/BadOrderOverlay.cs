using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A "bad order" flag on a specific entry in the Community Catalog
/// (a.k.a. <see cref="CarCard"/>).
///
/// Used for issues that are about a particular catalog entry rather than
/// about a real fleet asset:
///   - A model that came with a broken coupler out of the box.
///   - A spec that turned out to be wrong on release.
///   - A catalog entry that should never have been in the catalog.
///
/// Bad orders are org-scoped because they represent the org's take on
/// a catalog entry; different organizations keep their own flags on
/// the same catalog entry.
///
/// Once cleared, the row stays for audit history.
/// </summary>
public class BadOrderOverlay : BaseEntity, ITenantEntity
{
    // ============================================
    // TENANT ISOLATION
    // ============================================

    /// <inheritdoc/>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Which organization flagged this bad order. Owner of the
    /// overlay row; not the catalog entry's org.
    /// </summary>
    public virtual Organization Organization { get; private set; } = null!;

    // ============================================
    // CATALOG ENTRY LINK
    // ============================================

    /// <summary>
    /// The catalog entry being flagged.
    /// </summary>
    public Guid CarCardId { get; private set; }

    /// <summary>
    /// The catalog entry may belong to another organization; OrganizationId here is the flagging
    /// org's.
    /// </summary>
    public virtual CarCard CarCard { get; private set; } = null!;

    // ============================================
    // FLAG DETAIL
    // ============================================

    /// <summary>
    /// Free-text reason — what's wrong with the catalog entry. Admins
    /// clearing the flag may optionally close the reason out via the
    /// clearing notes ("resolved before release on February 2027").
    /// </summary>
    public string Reason { get; private set; } = null!;

    /// <summary>
    /// When the org flagged this catalog entry as bad. Most flags are
    /// "found right after creation," but backfilling old research
    /// notes might set this to the historical discovery date.
    /// </summary>
    public DateTime DiscoveredAt { get; private set; }

    // ============================================
    // CLEARANCE
    // ============================================

    /// <summary>
    /// When the flag was cleared. Null = still flagged. Once set, the
    /// row stays for audit history but is no longer active.
    /// </summary>
    public DateTime? ClearedAt { get; private set; }

    /// <summary>
    /// Why the flag was cleared — useful for research notes like
    /// "resolved before release on February 2027" or "confirmed
    /// accurate after second look." Optional.
    /// </summary>
    public string? ClearingNotes { get; private set; }

    // ============================================
    // COMPUTED PROPERTIES
    // ============================================

    /// <summary>
    /// True if the flag is still in effect (not cleared and not deleted).
    /// Convenient for filtering in queries.
    /// </summary>
    public bool IsActive => ClearedAt == null && DeletedAt == null;

    // ============================================
    // CONSTRUCTOR
    // ============================================

    private BadOrderOverlay() { } // EF Core

    // ============================================
    // FACTORY METHODS
    // ============================================

    /// <summary>
    /// Creates a new bad order flag on a catalog entry.
    /// </summary>
    /// <param name="organizationId">The org recording this flag.</param>
    /// <param name="carCardId">The catalog entry being flagged.</param>
    /// <param name="reason">Why this entry is bad, free-text.</param>
    /// <param name="discoveredAt">Defaults to now; can be backdated for migrations.</param>
    public static BadOrderOverlay Create(
        Guid organizationId,
        Guid carCardId,
        string reason,
        DateTime? discoveredAt = null)
    {
        // Unlike BadOrder.Create, both ids are required to be non-empty here.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization is required", nameof(organizationId));
        if (carCardId == Guid.Empty)
            throw new ArgumentException("CarCard is required", nameof(carCardId));

        // A blank reason is stored as an empty string, so Reason is never null.
        return new BadOrderOverlay
        {
            OrganizationId = organizationId,
            CarCardId = carCardId,
            Reason = string.IsNullOrWhiteSpace(reason) ? string.Empty : reason.Trim(),
            DiscoveredAt = discoveredAt ?? DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    // ============================================
    // DOMAIN METHODS
    // ============================================

    /// <summary>
    /// Clears the bad order flag. The row stays for audit history; the
    /// flag is no longer active.
    ///
    /// Idempotent: clearing an already-cleared flag is a no-op.
    /// </summary>
    public void Clear(string? notes)
    {
        // Keeps the first clearing time and notes; a second call changes nothing, not even
        // UpdatedAt.
        if (ClearedAt != null) return;
        ClearedAt = DateTime.UtcNow;
        // Blank notes are stored as null; other notes are trimmed.
        ClearingNotes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Updates the flag's reason. Admins of the flagging org can refine
    /// the wording without clearing the flag first. No-op once cleared.
    /// </summary>
    public void UpdateReason(string reason)
    {
        // Once cleared, the reason is frozen so the audit row keeps the wording that was in force.
        if (ClearedAt != null) return; // Cleared — can't edit
        Reason = string.IsNullOrWhiteSpace(reason) ? string.Empty : reason.Trim();
        UpdatedAt = DateTime.UtcNow;
    }
}
