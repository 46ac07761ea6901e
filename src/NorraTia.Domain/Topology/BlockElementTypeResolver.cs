using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Topology;

/// <summary>
/// Resolves the compositionally-derived "block class" — the UI vocabulary an editor
/// operator sees in the Inspector ("Mainline", "Branch"…) — from a node's incident
/// edges at read time.
///
/// A displayed block class is never stored; it is always derived from
/// <see cref="GraphEdge.TrackClass"/>.
/// </summary>
public static class BlockElementTypeResolver
{
    /// <summary>The primary running block — the unqualified default for a node with no dominant segment.</summary>
    public const string DefaultRole = "Mainline";

    /// <summary>
    /// The closed set of UI block-class values.
    /// </summary>
    public static readonly IReadOnlySet<string> CanonicalRoles = new HashSet<string>(StringComparer.Ordinal)
    {
        "Mainline", "Branch", "Siding", "Yard", "Industrial"
    };

    /// <summary>
    /// Projects an <see cref="OperationalTrackClass"/> onto this UI vocabulary.
    /// </summary>
    public static string ProjectTrackClass(OperationalTrackClass trackClass) => trackClass switch
    {
        OperationalTrackClass.Main => DefaultRole,
        OperationalTrackClass.Branch => "Branch",
        OperationalTrackClass.Siding => "Siding",
        OperationalTrackClass.Yard => "Yard",
        OperationalTrackClass.Industry => "Industrial",
        OperationalTrackClass.Lead => "Yard",
        OperationalTrackClass.Staging => DefaultRole,
        OperationalTrackClass.Interchange => "Industrial",
        OperationalTrackClass.Runaround => "Siding",
        OperationalTrackClass.Maintenance => "Yard",
        _ => DefaultRole
    };

    // Lower index = higher precedence (Mainline > Branch > Siding > Yard > Industrial).
    private static int PrecedenceIndex(string canonicalRole) => canonicalRole switch
    {
        DefaultRole => 0,
        "Branch" => 1,
        "Siding" => 2,
        "Yard" => 3,
        "Industrial" => 4,
        _ => int.MaxValue
    };

    /// <summary>
    /// Pure resolver over already-loaded edge class tokens. An unrecognized token is
    /// skipped; an empty/unmappable collection falls back to
    /// <see cref="DefaultRole"/>.
    /// </summary>
    public static string ResolveRole(IEnumerable<string?> edgeTrackClasses)
    {
        // A null collection throws here, while the graph overload below returns DefaultRole for a
        // null graph.
        ArgumentNullException.ThrowIfNull(edgeTrackClasses);

        string? best = null;
        var bestIndex = int.MaxValue;

        foreach (var rawClass in edgeTrackClasses)
        {
            // Blank, null and unparsable tokens are skipped. Matching ignores case, so "yard"
            // counts as Yard. A numeric token still parses and, if undefined, projects to
            // DefaultRole through the default arm.
            if (string.IsNullOrWhiteSpace(rawClass)
                || !Enum.TryParse<OperationalTrackClass>(rawClass, ignoreCase: true, out var parsed))
                continue;

            var role = ProjectTrackClass(parsed);
            var index = PrecedenceIndex(role);
            // Strict less-than keeps the first role seen at a given rank. Equal ranks are the same
            // role, so ties never change the result. Example: ["Yard", "Branch", "bogus"] gives
            // "Branch".
            if (index < bestIndex)
            {
                bestIndex = index;
                best = role;
            }
        }

        // best stays null only when no token parsed, which includes an empty collection.
        return best ?? DefaultRole;
    }

    /// <summary>Resolves the block class for a node from its current graph-scale incident edges.</summary>
    public static string ResolveRole(TrackGraph graph, Guid nodeId)
    {
        if (graph is null)
            return DefaultRole;

        // Edge TrackClass strings go through the same parse as any other token, so unknown classes
        // drop out.
        return ResolveRole(graph.GetIncidentEdges(nodeId).Select(e => e.TrackClass));
    }
}
