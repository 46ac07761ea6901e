using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.Physics;

/// <summary>
/// Outcome of <c>IPhysicsPrecomputeService.ComputeProfileAsync</c> on a single asset.
/// </summary>
/// <remarks>
/// Carries enough detail for endpoints to distinguish a real computation from a
/// no-op (e.g. asset had no class-default row, range corrupt) without forcing a
/// second profile lookup. Endpoint code maps to HTTP responses via the three flags.
/// </remarks>
public sealed class PhysicsPrecomputeResult
{
    /// <summary>The persisted profile row (or <c>null</c> when the precompute was a no-op).</summary>
    public PhysicsProfile? Profile { get; }

    /// <summary>The kind that was (or would have been) computed.</summary>
    public PhysicsProfileKind Kind { get; }

    /// <summary>The source label that was (or would have been) written.</summary>
    public PhysicsProfileSource Source { get; }

    /// <summary><c>true</c> when a new row was inserted (no prior row for this kind).</summary>
    public bool Created { get; }

    /// <summary><c>true</c> when an existing row was updated IN PLACE (preserves Id + CreatedAt).</summary>
    public bool Recomputed { get; }

    /// <summary>
    /// <c>true</c> when the precompute could not run (e.g. no class-default row,
    /// or asset weights corrupt). The <see cref="SkipReason"/> string explains.
    /// </summary>
    public bool Skipped { get; }

    /// <summary>Human-readable reason for <see cref="Skipped"/>; <c>null</c> when not skipped.</summary>
    public string? SkipReason { get; }

    /// <summary>
    /// Private so only the three factories build results, which keeps exactly one of Created,
    /// Recomputed and Skipped true.
    /// </summary>
    private PhysicsPrecomputeResult(
        PhysicsProfile? profile,
        PhysicsProfileKind kind,
        PhysicsProfileSource source,
        bool created,
        bool recomputed,
        bool skipped,
        string? skipReason)
    {
        // Profile is non-null exactly when Skipped is false; ForCreated and ForRecomputed read
        // Kind and Source from the profile, so they always match it.
        Profile = profile;
        Kind = kind;
        Source = source;
        Created = created;
        // Created and Recomputed are never both true, so callers can branch on either without
        // checking the other.
        Recomputed = recomputed;
        // For a skipped result, Kind and Source hold the enum default values, not the kind that
        // was attempted; read SkipReason instead of trusting them.
        Skipped = skipped;
        // SkipReason is null unless skipped; ForSkipped stores the reason as given, without
        // checking for null or empty text.
        SkipReason = skipReason;
    }

    /// <summary>Factory: a row was created (no prior row).</summary>
    public static PhysicsPrecomputeResult ForCreated(PhysicsProfile profile) =>
        new(profile, profile.Kind, profile.Source, created: true, recomputed: false, skipped: false, skipReason: null);

    /// <summary>Factory: an existing row was updated in place.</summary>
    public static PhysicsPrecomputeResult ForRecomputed(PhysicsProfile profile) =>
        new(profile, profile.Kind, profile.Source, created: false, recomputed: true, skipped: false, skipReason: null);

    /// <summary>Factory: precompute was a no-op (see <paramref name="reason"/>).</summary>
    public static PhysicsPrecomputeResult ForSkipped(string reason) =>
        new(profile: null, kind: default, source: default, created: false, recomputed: false, skipped: true, skipReason: reason);
}
