namespace NorraTia.Application.Interfaces;

/// <summary>
/// Resolves a rolling-stock item to its APPROVED CC0 side drawing, cutting and
/// caching the image. This service owns image I/O; a <c>Photo</c> row only
/// references a cut file, so no binary ever crosses the database boundary.
///
/// Every request is gated. APPROVED bytes - a prototype or
/// set-direct asset - are cut and returned. UNAPPROVED or licence-unverified
/// source is never cut, never cached and never returned; the visual degrades to
/// the <see cref="EquipmentSideImage.IsHeraldicPlaceholder"/> heraldic placeholder.
///
/// This is the ONLY sanctioned read path from the source assets to Photo cuts.
/// </summary>
public interface IEquipmentImageResolver
{
    /// <summary>
    /// Returns the side image for one vehicle, travelling on the given hand.
    /// Never throws for a missing image - that is the normal no-asset path.
    /// </summary>
    Task<EquipmentSideImage> ResolveAsync(Guid rollingStockId, bool travelingLeft);

    /// <summary>
    /// Resolves every car of a train, ordered by consist position, each already
    /// reversed for the travel direction.
    /// </summary>
    Task<IReadOnlyList<ConsistCarImage>> ResolveConsistAsync(Guid trainId, bool travelingLeft);

    /// <summary>
    /// Drops a vehicle's cached cuts so the next resolve re-evaluates approval.
    /// Called whenever an asset's <c>IsApproved</c> status changes - withdrawing
    /// approval must take effect immediately, not at cache expiry.
    /// </summary>
    void InvalidateCache(Guid rollingStockId);

    /// <summary>
    /// Clears the whole image cache. Used on catalogue reseed, where source
    /// files have been rewritten wholesale.
    /// </summary>
    void ClearCache();
}
