/*
 * Gives a commodity name an era window: an earliest era and an optional latest era. Create and
 * UpdateEraWindow apply the same ordering check. IsValidFor tests an era against the window, with
 * both ends inclusive.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Class-level era window for a commodity, keyed by lower-cased commodity name.
///
/// Platform-global — no organization.
/// </summary>
public class CommodityEraValidity : BaseEntity
{
    /// <summary>
    /// Stored trimmed and lower-cased with invariant rules, so "Coal " and "coal" become the same
    /// key.
    /// </summary>
    public string CommodityName { get; private set; } = string.Empty;
    public RailroadEra EarliestEra { get; private set; }

    /// <summary>Null = still in use.</summary>
    public RailroadEra? LatestEra { get; private set; }

    public string? Notes { get; private set; }

    private CommodityEraValidity() { }

    public static CommodityEraValidity Create(
        string commodityName,
        RailroadEra earliestEra,
        RailroadEra? latestEra = null,
        string? notes = null)
    {
        if (string.IsNullOrWhiteSpace(commodityName))
            throw new ArgumentException("CommodityName is required", nameof(commodityName));
        // An equal earliest and latest era is allowed, which gives a window of one era. Only a
        // latest era below the earliest one throws.
        if (latestEra.HasValue && latestEra.Value < earliestEra)
            throw new ArgumentException($"LatestEra ({latestEra}) must be >= EarliestEra ({earliestEra})", nameof(latestEra));

        return new CommodityEraValidity
        {
            CommodityName = commodityName.Trim().ToLowerInvariant(),
            EarliestEra = earliestEra,
            LatestEra = latestEra,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// The pair is checked before anything is assigned, so a rejected window leaves the stored one
    /// intact.
    /// </summary>
    public void UpdateEraWindow(RailroadEra earliestEra, RailroadEra? latestEra)
    {
        if (latestEra.HasValue && latestEra.Value < earliestEra)
            throw new ArgumentException($"LatestEra ({latestEra}) must be >= EarliestEra ({earliestEra})", nameof(latestEra));
        EarliestEra = earliestEra;
        LatestEra = latestEra;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateNotes(string? notes)
    {
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>True if the commodity is valid during <paramref name="era"/>.</summary>
    public bool IsValidFor(RailroadEra era)
    {
        // For example, with the earliest era set and the latest null, any era at or after the
        // earliest returns true.
        if (era < EarliestEra) return false;
        if (LatestEra.HasValue && era > LatestEra.Value) return false;
        return true;
    }
}
