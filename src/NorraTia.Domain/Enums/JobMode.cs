namespace NorraTia.Domain.Enums;

/// <summary>
/// Operational role assignment policy for a specific operational slot timeline.
/// </summary>
public enum JobMode
{
    /// <summary>Entire job role is governed by simulated NPC engines.</summary>
    NpcControlled = 0,

    /// <summary>Job role is assigned to and governed by a free player session.</summary>
    PlayerControlled = 1,

    /// <summary>Operator control is relinquishing to simulation.</summary>
    HandoffToNpc = 3,

    /// <summary>Simulated actor is relinquishing to human player.</summary>
    HandoffToPlayer = 2,

    /// <summary>The shift position is currently unoccupied and awaiting determination.</summary>
    Vacant = 4,
    UnclaimedNpc = 5,
    Player = 6
}

/// <summary>
/// Assignment mode of a job between simulated NPCs and human players.
/// </summary>
public enum JobAssignmentMode
{
    /// <summary>Job is controlled by an NPC.</summary>
    NpcControlled = 0,

    /// <summary>Job is controlled by a player.</summary>
    PlayerControlled = 1,

    /// <summary>Control is being handed from an NPC to a player.</summary>
    HandoffToPlayer = 2,

    /// <summary>Control is being handed from a player to an NPC.</summary>
    HandoffToNpc = 3,

    /// <summary>The job is unoccupied.</summary>
    Vacant = 4,
    NpcAuto = 5
}
