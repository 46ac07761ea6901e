using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.Trains;

/// <summary>
/// Pure domain implementation of <see cref="ITrainDescriptionMatcher"/>: decides whether a
/// snapshotted <see cref="TrainView"/> matches a <see cref="TrainDescription"/>. No
/// infrastructure dependencies.
/// </summary>
public sealed class TrainDescriptionMatcher : ITrainDescriptionMatcher
{
    /// <inheritdoc />
    public bool IsMatch(TrainView train, TrainDescription description, TrainMatchContext? context = null)
        => IsMatch(train, description, context, []);

    /// <inheritdoc />
    public IReadOnlyList<TrainView> Matching(IEnumerable<TrainView> trains, TrainDescription description, TrainMatchContext? context = null)
        => trains.Where(t => IsMatch(t, description, context)).ToList();

    // Cycle-safe evaluation: a description composing another description it (transitively) composes
    // cannot match — the composition loop breaks here rather than recursing forever.
    private bool IsMatch(TrainView train, TrainDescription description, TrainMatchContext? context, HashSet<Guid> visited)
    {
        ArgumentNullException.ThrowIfNull(train);
        ArgumentNullException.ThrowIfNull(description);

        // A train with no rolling stock matches nothing — a description describes a consist, not
        // an empty placeholder.
        if (train.Units.Count == 0)
        {
            return false;
        }

        // A description already on the current path cannot be re-entered: treat the revisit as a
        // non-match rather than recursing forever.
        if (!visited.Add(description.Id))
        {
            return false;
        }

        try
        {
            // 1 — Set of rolling stock.
            if (!EntrySetMatches(train, description, context))
            {
                return false;
            }

            // Only an Extended description carries bounds and pattern lines.
            if (description.Type != TrainDescriptionType.Extended)
            {
                return true;
            }

            // Min/max are hard bounds, so an overshoot can never match regardless of pattern.
            if (!WithinBounds(train.TotalLengthMm, description.MinLengthMm, description.MaxLengthMm)
                || !WithinBounds(train.TotalWeightKg, description.MinWeightKg, description.MaxWeightKg)
                || (train.CurrentSpeedMph is { } speed && !WithinBounds(speed, description.MinSpeedMph, description.MaxSpeedMph)))
            {
                return false;
            }

            // Disjunction over this description's own pattern lines — at least one line matches;
            // a description without pattern lines imposes no pattern.
            return description.PatternLines.Count == 0
                || description.PatternLines.Any(line => LineMatches(train, line, context, visited));
        }
        finally
        {
            // The id is removed on the way out so the set holds only the current path. Two sibling
            // lines may then reference the same description, and only a real cycle reads as a
            // revisit.
            visited.Remove(description.Id);
        }
    }

    /// <summary>
    /// A null bound is open on that side, and both ends are inclusive.
    /// </summary>
    private static bool WithinBounds(long value, int? min, int? max)
        => (min is null || value >= min.Value) && (max is null || value <= max.Value);

    private static bool EntrySetMatches(TrainView train, TrainDescription description, TrainMatchContext? context)
    {
        var includes = description.Entries.Where(e => !e.IsExcluded).ToList();
        var excludes = description.Entries.Where(e => e.IsExcluded).ToList();

        bool UnitSatisfiesEntrySet(TrainViewUnit unit)
            => !excludes.Any(e => EntryMatchesUnit(e, unit, context))
                && (includes.Count == 0 || includes.Any(e => EntryMatchesUnit(e, unit, context)));

        // MatchAll needs every unit to pass the entry set, while any other mode needs just one. A
        // description with no entries therefore passes every non-empty train.
        return description.IncludeMode == TrainDescriptionIncludeMode.MatchAll
            ? train.Units.All(UnitSatisfiesEntrySet)
            : train.Units.Any(UnitSatisfiesEntrySet);
    }

    // One snapshotted unit against one include/exclude entry: direct id, traction type, or —
    // for a group selection — membership in the group or one of its descendants.
    private static bool EntryMatchesUnit(TrainDescriptionEntry entry, TrainViewUnit unit, TrainMatchContext? context) => entry.Kind switch
    {
        TrainDescriptionEntryKind.RollingStock => entry.RollingStockId is Guid id && id == unit.RollingStockId,
        TrainDescriptionEntryKind.TractionType => entry.TractionType is { } selector && selector == unit.TractionType,
        TrainDescriptionEntryKind.Group => entry.GroupId is Guid groupId && GroupContainsUnit(groupId, unit, context),
        _ => false,
    };

    // Exact membership of the group wins; otherwise the group's descendants are walked when a
    // context is available. With no context, degrade to exact membership.
    private static bool GroupContainsUnit(Guid groupId, TrainViewUnit unit, TrainMatchContext? context)
    {
        if (unit.GroupIds.Contains(groupId))
        {
            return true;
        }

        var children = context?.GroupChildren;
        if (children is null)
        {
            return false;
        }

        // The start group is seeded as visited, so a cycle in the child map cannot loop or rescan
        // it.
        var visited = new HashSet<Guid> { groupId };
        var queue = new Queue<Guid>();
        queue.Enqueue(groupId);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (!children.TryGetValue(current, out var childIds))
            {
                continue;
            }

            foreach (var childId in childIds)
            {
                // A child reached by two parents is checked and queued once.
                if (!visited.Add(childId))
                {
                    continue;
                }

                if (unit.GroupIds.Contains(childId))
                {
                    return true;
                }

                queue.Enqueue(childId);
            }
        }

        return false;
    }

    // A pattern line either defers to another description (the whole train must match that
    // description), or carries its own ordered pattern.
    private bool LineMatches(TrainView train, TrainDescriptionPatternLine line, TrainMatchContext? context, HashSet<Guid> visited)
    {
        if (line.ReferencedDescriptionId is Guid referencedId)
        {
            var descriptions = context?.DescriptionsById;
            // A reference that cannot be resolved, whether the context or map is missing or the id
            // is unknown, counts as a non-match and does not throw.
            return descriptions is not null
                && descriptions.TryGetValue(referencedId, out var referenced)
                && IsMatch(train, referenced, context, visited);
        }

        var slots = line.Slots();
        // A line with no slots matches nothing, unlike a description with no lines, which matches
        // any train.
        return slots.Count > 0 && SlotsMatch(train.Units, slots, context);
    }

    // An ordered sequence-with-bounded-repetition match — a forward simulation tracking the set
    // of reachable offsets; the train matches when its last unit is exactly reached.
    private static bool SlotsMatch(IReadOnlyList<TrainViewUnit> units, IReadOnlyList<PatternSlot> slots, TrainMatchContext? context)
    {
        // Each reachable offset is a count of units already consumed. With three units, slots [A
        // x1] then [B x1..2] move the set from {0} to {1}, then to {2,3}; only 3 equals the unit
        // count, so only that path matches.
        var reachable = new HashSet<int> { 0 };

        foreach (var slot in slots)
        {
            var next = new HashSet<int>();
            foreach (var offset in reachable)
            {
                var pos = offset;
                var taken = 0;

                var minimumTaken = true;
                while (taken < slot.MinOccurs)
                {
                    if (pos >= units.Count || !SlotAdmitsUnit(slot, units[pos], context))
                    {
                        minimumTaken = false;
                        break;
                    }

                    pos++;
                    taken++;
                }

                if (!minimumTaken)
                {
                    continue;
                }

                // Once the minimum is met, every further admitted unit adds another stop point, so
                // a greedy run does not hide a shorter split that a later slot needs.
                next.Add(pos);

                // A null MaxOccurs leaves repetition unbounded and the run stops only at the end
                // of the train or at a unit the slot rejects.
                while (slot.MaxOccurs is not { } max || taken < max)
                {
                    if (pos >= units.Count || !SlotAdmitsUnit(slot, units[pos], context))
                    {
                        break;
                    }

                    pos++;
                    taken++;
                    next.Add(pos);
                }
            }

            // No offset survives this slot, so no later slot can restore a path; stop early.
            if (next.Count == 0)
            {
                return false;
            }

            reachable = next;
        }

        // Reaching the end is not enough if units are left over; an exact fit to the whole consist
        // is required.
        return reachable.Contains(units.Count);
    }

    private static bool SlotAdmitsUnit(PatternSlot slot, TrainViewUnit unit, TrainMatchContext? context)
        => slot.Selectors.Any(sel =>
            (sel.RollingStockId is Guid id && id == unit.RollingStockId)
            || (sel.TractionType is { } t && t == unit.TractionType)
            || (sel.GroupId is Guid groupId && GroupContainsUnit(groupId, unit, context)));
}
