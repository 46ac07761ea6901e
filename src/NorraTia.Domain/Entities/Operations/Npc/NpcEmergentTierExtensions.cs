namespace NorraTia.Domain.Entities.Operations.Npc;

/// <summary>
/// Derives an NPC's emergent tier from what it has grown: the skills its role has had promoted
/// into the baseline and the memory entries it holds.
/// </summary>
public static class NpcEmergentTierExtensions
{
    /// <summary>
    /// A promoted skill weighs as much as five memory entries; the weighted total rises through
    /// Apprentice (under 10), Journeyman (under 30), Expert (under 60) and Master.
    /// </summary>
    public static NpcEmergentTier Derive(int promotedSkillCount, int memoryEntryCount)
    {
        var score = promotedSkillCount * 5 + memoryEntryCount;
        return score switch
        {
            < 10 => NpcEmergentTier.Apprentice,
            < 30 => NpcEmergentTier.Journeyman,
            < 60 => NpcEmergentTier.Expert,
            _ => NpcEmergentTier.Master
        };
    }
}
