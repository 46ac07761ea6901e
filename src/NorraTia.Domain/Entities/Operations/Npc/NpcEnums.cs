/*
 * Enumerates NPC tiers, store sources and subagent handler kinds, numbered from 0 by declaration
 * order.
 */
namespace NorraTia.Domain.Entities.Operations.Npc
{
    public enum NpcEmergentTier
    {
        Apprentice,
        Journeyman,
        Expert,
        Master
    }

    public enum NpcStoreSource
    {
        Builtin,
        Orchestrator,
        Evolved,
        Bootstrap,
        Generated
    }

    public enum NpcSubagentHandlerType
    {
        OneStep,
        Looping
    }
}
