namespace NorraTia.RailCommand.Contracts;

/// <summary>
/// UI projection for one lead (or consist) within <c>engine.autotrain.expand_candidate</c>; addressing and collision hints for technicians board the real train.
/// </summary>
public sealed record AutoTrainPseudoAddressPreview
{
    /// <summary>
    /// Stable identifier for this virtual head inside <c>acquire_info_json.autoTrainPseudo.pseudoTrainId</c> plus matching slots — bounded narrow string for strings / transport safety.
    /// </summary>
    public required string PseudoTrainId { get; init; }

    /// <summary>
    /// Daemon-side hint for stitching future throttle ownership (<c>PseudoTrainId</c> ≠ <c>Address</c> contract on Rail DCC).
    /// </summary>
    public int VirtualThrottleAddress { get; init; }

    /// <summary>
    /// Defaults to false when not set, so a preview built without a collision check reads as not
    /// collision-free.
    /// </summary>
    public bool IsCollisionFree { get; init; }

    /// <summary>
    /// Defaults to empty rather than null when no detail is given.
    /// </summary>
    public string CollisionDetail { get; init; } = string.Empty;
}
