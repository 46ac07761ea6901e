namespace NorraTia.Application.Interfaces;

/// <summary>
/// Types of ground moves
/// </summary>
public enum GroundMoveType
{
    /// <summary>
    /// Position-based values; each trailing comment describes the move.
    /// </summary>
    Couple,     // Pull and couple to a piece of equipment
    Pull,       // Pull from A to B, leaving switch list cuts
    Shove,      // Push from roundhouse to A to shed cars in B
    Kick,       // Kick, pull set and shed cars as they run down the hump
    Spot,       // Pull from roundhouse, set down on track S
    RunAround,  // Run liner around in a small circle
    Drop        // Drop head end, run to the other end
}
