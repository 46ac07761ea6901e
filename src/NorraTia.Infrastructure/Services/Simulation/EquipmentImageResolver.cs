/*
 * Finds side-profile photos for rolling stock, either for one unit or for every unit in a train's
 * consist, and picks which photo to show for a direction of travel. Both public lookups go through
 * GetOrLoadSidePhotosAsync, which queries the Photos table once per rolling stock id and keeps the
 * left and right URLs in a concurrent dictionary. ResolveSideImage then turns a cached entry into
 * an image with a mirror flag. Units without side photos are cached as empty entries, so later
 * lookups return null without a query. InvalidateCache and ClearCache drop entries so that the
 * next lookup reloads from the database.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Looks up the best available side-profile photo for a
/// <see cref="RollingStock"/> from its associated <see cref="Photo"/> rows.
/// Results are cached per-resolver-instance so repeated lookups during a
/// single consist render are O(1).
/// </summary>
public class EquipmentImageResolver : IEquipmentImageResolver
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<EquipmentImageResolver> _logger;
    /// <summary>
    /// Keyed by rolling stock id, and it holds empty entries too, so a unit known to have no side
    /// photos is not queried again until it is invalidated or cleared.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CachedSidePhotos> _photoCache = new();

    public EquipmentImageResolver(
        IApplicationDbContext context,
        ILogger<EquipmentImageResolver> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<EquipmentSideImage?> ResolveAsync(
        Guid rollingStockId,
        bool travelingLeft)
    {
        // Null here means neither side has a photo, so the caller gets null rather than an image.
        var cached = await GetOrLoadSidePhotosAsync(rollingStockId);
        if (cached is null) return null;

        return ResolveSideImage(cached, rollingStockId, travelingLeft);
    }

    public async Task<IReadOnlyList<ConsistCarImage>> ResolveConsistAsync(
        Guid trainId,
        bool travelingLeft)
    {
        // Fetch all consist members for this train
        var members = await _context.TrainConsists
            .Where(tc => tc.TrainId == trainId)
            .OrderBy(tc => tc.Position)
            .Select(tc => new
            {
                tc.Position,
                tc.IsLocomotive,
                tc.RollingStockId,
                DisplayName = tc.RollingStock.ReportingMark != string.Empty
                    ? tc.RollingStock.ReportingMark
                    : tc.RollingStock.Name,
                Type = tc.RollingStock.Type
            })
            .ToListAsync();

        // An unknown train and a train with no consist rows both end up here and look the same to
        // the caller.
        if (members.Count == 0)
        {
            _logger.LogDebug(
                "No consist members found for train {TrainId}", trainId);
            return Array.Empty<ConsistCarImage>();
        }

        // Results keep the Position order from the query, and each member gets exactly one entry,
        // so the list length always equals the member count.
        var results = new List<ConsistCarImage>(members.Count);
        foreach (var member in members)
        {
            // Members are loaded one after another; a unit that appears twice in the consist
            // reaches the database only once. A member without photos is still added, with Image
            // left null.
            var cached = await GetOrLoadSidePhotosAsync(member.RollingStockId);
            var image = cached is not null
                ? ResolveSideImage(cached, member.RollingStockId, travelingLeft)
                : null;

            results.Add(new ConsistCarImage
            {
                Position = member.Position,
                IsLocomotive = member.IsLocomotive,
                RollingStockId = member.RollingStockId,
                DisplayName = member.DisplayName,
                EquipmentType = member.Type,
                Image = image
            });
        }

        return results;
    }

    public void InvalidateCache(Guid rollingStockId)
    {
        // Call this after a unit's photos change. Removing an id that is not cached does nothing.
        _photoCache.TryRemove(rollingStockId, out _);
    }

    public void ClearCache()
    {
        _photoCache.Clear();
    }

    // ── internals ────────────────────────────────────────────────

    private async Task<CachedSidePhotos?> GetOrLoadSidePhotosAsync(Guid rollingStockId)
    {
        // A cached empty entry gives null, the same answer a fresh load would give.
        if (_photoCache.TryGetValue(rollingStockId, out var cached))
            return cached.HasAnyPhoto ? cached : null;

        // Only LeftSide and RightSide photos whose EntityType is "RollingStock" count. The
        // thumbnail is preferred over the full storage URL, and if both are null that side is
        // treated as missing.
        var photos = await _context.Photos
            .Where(p => p.EntityId == rollingStockId
                     && p.EntityType == "RollingStock"
                     && (p.Position == PhotoPosition.LeftSide
                      || p.Position == PhotoPosition.RightSide))
            .Select(p => new
            {
                Position = p.Position,
                Url = p.ThumbnailUrl ?? p.StorageUrl
            })
            .ToListAsync();

        // No ordering is applied, so when several photos share a position, which one is used
        // depends on the order the query returns them.
        var result = new CachedSidePhotos
        {
            LeftSideUrl  = photos.FirstOrDefault(p => p.Position == PhotoPosition.LeftSide)?.Url,
            RightSideUrl = photos.FirstOrDefault(p => p.Position == PhotoPosition.RightSide)?.Url
        };

        // The entry is stored before the empty check, so units with no photos are cached as well.
        _photoCache[rollingStockId] = result;

        if (!result.HasAnyPhoto)
        {
            _logger.LogDebug(
                "No side photos for RollingStock {RollingStockId} — will use SVG silhouette",
                rollingStockId);
            return null;
        }

        return result;
    }

    /// <summary>
    /// Given what we know about the equipment's side photos and the direction
    /// the viewer is traveling, return the best image + mirror flag.
    /// </summary>
    /// <remarks>
    /// <para>Decision table (travelingLeft):</para>
    /// <list type="table">
    /// <item><term>travelingLeft = true  (westbound)</term><description>prefer LeftSide (original), fallback RightSide mirrored</description></item>
    /// <item><term>travelingLeft = false (eastbound)</term><description>prefer RightSide (original), fallback LeftSide mirrored</description></item>
    /// </list>
    /// </remarks>
    private static EquipmentSideImage? ResolveSideImage(
        CachedSidePhotos cached,
        Guid rollingStockId,
        bool travelingLeft)
    {
        // Example: travelingLeft is false and only LeftSideUrl is set. The right-side check fails,
        // so the left URL is returned with ShouldMirror true and SourcePosition LeftSide.
        if (travelingLeft)
        {
            if (cached.LeftSideUrl is not null)
                return new EquipmentSideImage
                {
                    ImageUrl = cached.LeftSideUrl,
                    ShouldMirror = false,
                    SourcePosition = PhotoPosition.LeftSide,
                    RollingStockId = rollingStockId
                };
            if (cached.RightSideUrl is not null)
                return new EquipmentSideImage
                {
                    ImageUrl = cached.RightSideUrl,
                    ShouldMirror = true,
                    SourcePosition = PhotoPosition.RightSide,
                    RollingStockId = rollingStockId
                };
        }
        else
        {
            if (cached.RightSideUrl is not null)
                return new EquipmentSideImage
                {
                    ImageUrl = cached.RightSideUrl,
                    ShouldMirror = false,
                    SourcePosition = PhotoPosition.RightSide,
                    RollingStockId = rollingStockId
                };
            if (cached.LeftSideUrl is not null)
                return new EquipmentSideImage
                {
                    ImageUrl = cached.LeftSideUrl,
                    ShouldMirror = true,
                    SourcePosition = PhotoPosition.LeftSide,
                    RollingStockId = rollingStockId
                };
        }
        // Reached only when both URLs are null. Both callers pass only entries that have at least
        // one photo, so through them this always returns an image.
        return null;
    }

    private class CachedSidePhotos
    {
        public string? LeftSideUrl { get; init; }
        public string? RightSideUrl { get; init; }
        /// <summary>
        /// A side counts as present only when its URL is non-null. An empty string would still
        /// count as a photo.
        /// </summary>
        public bool HasAnyPhoto => LeftSideUrl is not null || RightSideUrl is not null;
    }
}
