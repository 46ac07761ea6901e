using System.Security.Cryptography;
using System.Text;

namespace NorraTia.Domain.ValueObjects;

/// <summary>
/// One locomotive's slot in a physical consist. <see cref="Orientation"/> is part of
/// the consist's identity (the flip-aware fingerprint hash).
/// </summary>
public sealed class ConsistLocomotiveEntry
{
    public Guid LocomotiveId { get; init; }

    /// <summary>Locomotive sequence number — 1 = lead, 2 = second unit, etc.</summary>
    public int Position { get; init; }

    /// <summary>
    /// The observed physical pose: <c>"Forward"</c> means this locomotive faces the
    /// train's overall forward sense; any other value means it is turned around.
    /// </summary>
    public string Orientation { get; init; } = "Forward";

    public string Role { get; init; } = "Trailing";

    /// <summary>
    /// Whether this locomotive runs DCC-forward for the given overall train motion:
    /// true when the train moves forward and the pose is "Forward", or when the train
    /// moves backward and the pose is not "Forward".
    /// </summary>
    public bool IsRunningDccForward(bool trainMovingForward) =>
        (trainMovingForward && Orientation == "Forward")
        || (!trainMovingForward && Orientation != "Forward");
}

/// <summary>
/// Content-addressed identity of a physical consist — SHA-256 over the ordered
/// per-locomotive (Id + orientation) pairs plus the ordered car-id list.
/// <para>
/// Deliberately flip-AWARE: each locomotive's observed pose is included in the hash,
/// so a consist with any member turned around is a DIFFERENT fingerprint.
/// </para>
/// </summary>
public sealed class ConsistFingerprint
{
    public Guid LeadLocomotiveId { get; init; }

    public IReadOnlyList<ConsistLocomotiveEntry> Locomotives { get; init; } = [];

    public IReadOnlyList<Guid> CarIds { get; init; } = [];

    public int TotalLocomotiveCount => Locomotives.Count;

    public int TotalCarCount => CarIds.Count;

    /// <summary>Lowercase hex SHA-256 digest.</summary>
    public string Hash { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Every locomotive id in the consist, in the order of <see cref="Locomotives"/>.
    /// </summary>
    public IReadOnlyList<Guid> AllLocomotiveIds =>
        Locomotives.Select(l => l.LocomotiveId).ToList();

    /// <summary>
    /// Builds a fingerprint from a sequence of locomotive entries and a car-id list.
    /// Locomotive ORDER is part of the identity: swapping which unit leads changes
    /// the hash even with the identical set, while flipping any single member's
    /// Orientation also changes the hash.
    /// </summary>
    public static ConsistFingerprint Create(
        IReadOnlyList<ConsistLocomotiveEntry> locomotives,
        IReadOnlyList<Guid> carIds)
    {
        // At least one locomotive is required because the lead and the description need one. An
        // empty car list is allowed.
        if (locomotives.Count == 0)
            throw new ArgumentException("At least one locomotive is required", nameof(locomotives));

        // Lead = the entry at Position==1; fall back to the lowest Position if there is
        // no position-1 entry.
        var lead = locomotives.FirstOrDefault(l => l.Position == 1) ?? locomotives.OrderBy(l => l.Position).First();
        // Hash and description sort by Position internally, so caller order only matters when
        // Positions tie. OrderBy is stable, so tied entries keep input order and that order
        // changes the hash.
        var hash = ComputeHash(locomotives, carIds);
        var description = BuildDescription(locomotives, carIds);

        return new ConsistFingerprint
        {
            LeadLocomotiveId = lead.LocomotiveId,
            Locomotives = locomotives.OrderBy(l => l.Position).ToList(),
            CarIds = carIds.ToList(),
            Hash = hash,
            Description = description
        };
    }

    /// <summary>
    /// Convenience factory for a single locomotive with no cars, facing forward.
    /// </summary>
    public static ConsistFingerprint CreateSingleLoco(Guid locomotiveId)
    {
        var entry = new ConsistLocomotiveEntry
        {
            LocomotiveId = locomotiveId,
            Position = 1,
            Orientation = "Forward",
            Role = "Lead",
        };
        // The entry has Position 1, so it becomes both the lead and the description's lead.
        return Create([entry], []);
    }

    private static string ComputeHash(IReadOnlyList<ConsistLocomotiveEntry> locomotives, IReadOnlyList<Guid> carIds)
    {
        var sb = new StringBuilder();
        foreach (var l in locomotives.OrderBy(l => l.Position))
        {
            // The "N" format is a fixed 32 hex digits with no hyphens, so every id has the same
            // length in the hashed text.
            sb.Append(l.LocomotiveId.ToString("N"));
            sb.Append(':');
            // Orientation is hashed verbatim, so "forward" and "Forward" give different
            // fingerprints.
            sb.Append(l.Orientation);
            sb.Append('|');
        }
        // Marks where locomotives end and cars begin. With no cars, the hashed text simply ends in
        // "##".
        sb.Append("##");   // locos/cars separator
        foreach (var c in carIds)
        {
            sb.Append(c.ToString("N"));
            sb.Append('|');
        }
        // Convert.ToHexString returns uppercase, so the result is lowered to 64 lowercase hex
        // chars.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }

    private static string BuildDescription(IReadOnlyList<ConsistLocomotiveEntry> locomotives, IReadOnlyList<Guid> carIds)
    {
        var n = locomotives.Count;
        var c = carIds.Count;
        var lead = locomotives.OrderBy(l => l.Position).First().LocomotiveId;
        return $"{n} loco(s) [lead: {lead:N}...{lead.ToString("N").Substring(0, 8)}] + {c} car(s)";
    }

    public override string ToString() => $"ConsistFingerprint({Hash[..12]}... {TotalLocomotiveCount}L+{TotalCarCount}C)";

    /// <summary>
    /// Identity is the Hash alone; Description and the lists are ignored. GetHashCode uses the same
    /// field so the two stay consistent.
    /// </summary>
    public override bool Equals(object? obj) => obj is ConsistFingerprint other && Hash == other.Hash;

    public override int GetHashCode() => Hash.GetHashCode();
}
