namespace NorraTia.Application.Interfaces;

/// <summary>
/// Category of self-evolution pass. Used by the UI to group queue items and by the
/// apply handler to select the correct write path.
/// </summary>
public enum EvolutionPassKind
{
    /// <summary>Passes B1-B3: pending OverrideRule queue.</summary>
    Prompt = 0,

    /// <summary>Pass P4: sub-agent promotion candidates.</summary>
    Subagents = 1,

    /// <summary>Pass P5: skill consolidation candidates.</summary>
    Skills = 2,

    /// <summary>Pass P6: AdoptedMethodHistory pruning candidates (manual-only).</summary>
    Memory = 3
}
