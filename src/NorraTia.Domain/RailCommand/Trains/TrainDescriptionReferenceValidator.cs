using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.Trains;

/// <summary>
/// Design §11: the train-description cross-reference sweep.
///
/// Both DELETE paths are non-cascading — removing a rolling-stock unit or a
/// <see cref="Group"/> leaves any <see cref="TrainDescriptionEntry"/> pointing
/// at it to silently go dead (an Include entry stops ever matching; an Exclude
/// entry silently stops applying).
///
/// The OWNING layout's review is covered by the <c>VersioningService</c> review
/// gate — validation after a delete, condition-tagged on the built
/// snapshot. This validator covers the <b>other</b> layouts: a
/// <see cref="TrainDescriptionKind.Pattern"/> description in layout B that
/// references a train defined in layout A is invisible to A's review. A whole-
/// training-layout sweep on the import path (where every ref is re-validated
/// anyway,) rather than on each delete, because the Pattern→Train reference
/// share made "who references this description" a graph walk.
///
/// Pure: the caller supplies the collections, so unit tests need no database.
/// </summary>
public static class TrainDescriptionReferenceValidator
{
    /// <summary>
    /// All three checks in one sweep. <paramref name="nodeReferences"/> maps a
    /// <c>NodeId</c> to the <c>TrainDescriptionId</c> stamped in its
    /// <c>PropertiesJson</c>.
    /// </summary>
    public static IReadOnlyList<TrainDescriptionReferenceFinding> Validate(
        IReadOnlyCollection<TrainDescription> descriptions,
        IReadOnlyDictionary<Guid, Guid> nodeReferences,
        IReadOnlySet<Guid> existingRollingStockIds,
        IReadOnlySet<Guid> existingGroupIds,
        IReadOnlyDictionary<Guid, Guid> descriptionLayoutById,
        Guid layoutId)
    {
        // Findings are appended in sweep order: node references first, then each description's
        // entries, then its pattern lines. An empty input yields an empty list, never null.
        var findings = new List<TrainDescriptionReferenceFinding>();

        // ── A node referencing a train description that is gone, or that now
        //    belongs to a different layout ────────────────────────────────
        foreach (var (nodeId, descriptionId) in nodeReferences)
        {
            // A missing owner and a foreign owner are reported the same way here. A node gates
            // only through a description of its own layout, so either case leaves it gating
            // nothing.
            if (!descriptionLayoutById.TryGetValue(descriptionId, out var owner)
                || owner != layoutId)
            {
                findings.Add(new TrainDescriptionReferenceFinding(
                    TrainDescriptionRefSeverity.Error,
                    TrainDescriptionRefKind.DanglingNodeReference,
                    descriptionId,
                    nodeId,
                    $"Node references train description {descriptionId}, which is not a live "
                    + "description of this layout — the element no longer gates any train."));
            }
        }

        foreach (var description in descriptions)
        {
            // ── A description entry referencing a rolling-stock unit that is gone ─
            foreach (var entry in description.Entries)
            {
                // An entry whose Kind is RollingStock or Group but whose id is null is not
                // reported. Any other Kind also yields no finding, and its empty label is never
                // used.
                var (missing, what) = entry.Kind switch
                {
                    TrainDescriptionEntryKind.RollingStock =>
                        (entry.RollingStockId is { } id && !existingRollingStockIds.Contains(id),
                            $"rolling stock {entry.RollingStockId}"),
                    TrainDescriptionEntryKind.Group =>
                        (entry.GroupId is { } id && !existingGroupIds.Contains(id),
                            $"group {entry.GroupId}"),
                    _ => (false, string.Empty),
                };

                if (missing)
                {
                    // An orphaned Exclude entry is a Warning: the description still matches, it
                    // just admits more. An orphaned Include entry is an Error because it can never
                    // match.
                    findings.Add(new TrainDescriptionReferenceFinding(
                        entry.IsExcluded
                            ? TrainDescriptionRefSeverity.Warning
                            : TrainDescriptionRefSeverity.Error,
                        entry.IsExcluded
                            ? TrainDescriptionRefKind.OrphanedExcludeEntry
                            : TrainDescriptionRefKind.OrphanedIncludeEntry,
                        description.Id,
                        null,
                        entry.IsExcluded
                            ? $"Exclude entry references {what}, which no longer exists — the "
                              + "exclusion silently stops applying (a unit that should be excluded "
                              + "is admitted)."
                            : $"Include entry references {what}, which no longer exists — the "
                              + "entry can never match."));
                }
            }

            // ── A pattern line referencing a train description that is gone,
            //    or that now belongs to a different layout ────────────────
            foreach (var line in description.PatternLines)
            {
                // Lines without a referenced description are ordinary pattern lines and have
                // nothing to check.
                if (line.ReferencedDescriptionId is not { } referenced)
                {
                    continue;
                }

                if (!descriptionLayoutById.TryGetValue(referenced, out var owner))
                {
                    findings.Add(new TrainDescriptionReferenceFinding(
                        TrainDescriptionRefSeverity.Error,
                        TrainDescriptionRefKind.DanglingPatternReference,
                        description.Id,
                        null,
                        $"Pattern line {line.LineNumber} references description {referenced}, "
                        + "which no longer exists."));
                    // A reference that is gone is reported once, as dangling, and is not also
                    // tested for layout ownership.
                    continue;
                }

                // A reference to another layout's live description is a Warning, not an Error,
                // because it still resolves.
                if (owner != layoutId)
                {
                    findings.Add(new TrainDescriptionReferenceFinding(
                        TrainDescriptionRefSeverity.Warning,
                        TrainDescriptionRefKind.NestedAcrossLayouts,
                        description.Id,
                        null,
                        $"Pattern line {line.LineNumber} references description {referenced} in "
                        + "another layout — references must be same-layout (a cross-layout "
                        + "reference also breaks the account-purge hard-delete)."));
                }
            }
        }

        return findings;
    }
}
