/*
 * Reads rail-layout groups and their members from the database context, and every query skips
 * soft-deleted rows, those with DeletedAt set. Lookups by layout, head block or group each run one
 * query, while the asset lookup first finds a live membership and then loads that membership's
 * group. FindOverlapsAsync loads the live groups headed on a block and tests only the turnout
 * groups against a candidate span. Both positions are first turned into A-to-Z fractions of the
 * block by SpanFromAEnd.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.RailCommand.Groups;

/// <inheritdoc />
public sealed class GroupRegistry : IGroupRegistry
{
    private readonly IApplicationDbContext _db;

    public GroupRegistry(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Results are sorted by type and then by name, so the order stays the same between calls.
    /// </summary>
    public async Task<IReadOnlyList<Group>> GetByLayoutAsync(
        Guid layoutId, CancellationToken ct = default)
        => await _db.Set<Group>()
            .Where(g => g.LayoutId == layoutId && g.DeletedAt == null)
            .OrderBy(g => g.Type)
            .ThenBy(g => g.Name)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<Group>> GetByBlockAsync(
        Guid blockId, CancellationToken ct = default)
        => await _db.Set<Group>()
            .Where(g => g.HeadBlockId == blockId && g.DeletedAt == null)
            .ToListAsync(ct);

    public async Task<Group?> GetByAssetAsync(
        Guid assetId, CancellationToken ct = default)
    {
        // The cast to Guid? makes "no live membership" come back as null rather than Guid.Empty.
        // With no ordering, an asset in several live groups gets whichever membership row the
        // database returns first.
        var groupId = await _db.Set<GroupMember>()
            .Where(m => m.AssetId == assetId && m.DeletedAt == null)
            .Select(m => (Guid?)m.GroupId)
            .FirstOrDefaultAsync(ct);

        if (groupId is null) return null;

        // The group must be live as well, so a membership that points at a deleted group yields
        // null.
        return await _db.Set<Group>()
            .FirstOrDefaultAsync(g => g.Id == groupId.Value && g.DeletedAt == null, ct);
    }

    public async Task<IReadOnlyList<GroupMember>> GetMembersAsync(
        Guid groupId, CancellationToken ct = default)
        => await _db.Set<GroupMember>()
            .Where(m => m.GroupId == groupId && m.DeletedAt == null)
            .OrderBy(m => m.Position)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<Guid>> FindOverlapsAsync(
        Guid blockId,
        BlockEnd candidateEnd,
        decimal candidateOffset,
        decimal candidateLengthFraction,
        Guid? excludeGroupId = null,
        CancellationToken ct = default)
    {
        // When excludeGroupId is given, that group is left out of the comparison.
        var candidates = await _db.Set<Group>()
            .Where(g => g.HeadBlockId == blockId &&
                        g.DeletedAt == null &&
                        (excludeGroupId == null || g.Id != excludeGroupId.Value))
            .ToListAsync(ct);

        var overlaps = new List<Guid>();
        // Example: a candidate on the B end with offset 0.2 and length 0.1 maps to the span 0.7 to
        // 0.8.
        var (candStart, candEnd) = SpanFromAEnd(candidateEnd, candidateOffset, candidateLengthFraction);

        foreach (var existing in candidates)
        {
            // Turnout groups stored with their A-end + offset anchor
            if (existing.Type != GroupType.TurnoutGroup) continue;
            if (!existing.HeadBlockEnd.HasValue) continue;
            if (!existing.StartOffset.HasValue) continue;

            // An existing turnout is treated as a single point, so its length is passed as zero
            // and only its start is used.
            var (exStart, _) = SpanFromAEnd(existing.HeadBlockEnd.Value, existing.StartOffset.Value, 0m);

            // For turnout groups, overlap = two switches too close together
            // (same offset on the same A-end)
            if (Math.Abs(candStart - exStart) < 0.005m ||
                RangesOverlap(candStart, candEnd, exStart, exStart))
            {
                // Example: with a candidate span of 0.30 to 0.40, an existing point at 0.302
                // matches the 0.005 tolerance. A point at 0.35 matches because it lies strictly
                // inside the span.
                overlaps.Add(existing.Id);
            }
        }

        return overlaps;
    }

    // ── Private ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Converts an A-end-referenced span into a canonical A→Z start/end pair.
    /// </summary>
    private static (decimal Start, decimal End) SpanFromAEnd(
        BlockEnd end, decimal offset, decimal lengthFraction)
    {
        // On the A end, the span starts at the offset and its end is capped at 1. On the B end,
        // the offset counts back from 1 and the start is floored at 0.
        if (end == BlockEnd.A)
            return (offset, Math.Min(1m, offset + lengthFraction));

        // B-end: mirror around 0.5
        var start = Math.Max(0m, 1m - offset - lengthFraction);
        var endVal = 1m - offset;
        return (start, endVal);
    }

    /// <summary>
    /// The inequalities are strict, so ranges that only touch do not overlap. A zero-width range
    /// counts only when it lies strictly inside the other range.
    /// </summary>
    private static bool RangesOverlap(decimal aStart, decimal aEnd, decimal bStart, decimal bEnd) =>
        aStart < bEnd && bStart < aEnd;
}
