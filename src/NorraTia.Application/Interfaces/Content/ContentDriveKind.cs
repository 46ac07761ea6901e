namespace NorraTia.Application.Interfaces.Content;

/// <summary>
/// What drove a dispatch step; each kind has its own gate as documented per member.
/// </summary>
public enum ContentDriveKind
{
    /// <summary>A flow step — the rail advances, and the rail's OWN world state is read.
    /// This is why the button is never free: Domain refuses to advance a surface whose
    /// guard is unmet — so no renderer is ever told to do something prohibited.</summary>
    Advance,
    /// <summary>A reading trail resolved one forward leg.</summary>
    Choose,
    /// <summary>A frame/ticker became due. Clock-driven — NEVER a variable gate.</summary>
    Tick,
    /// <summary>An OperatorContextTrigger was delivered by the runtime.</summary>
    Trigger,
    /// <summary>The rail's own disclosure control.</summary>
    Acknowledge,
    AnswerChoice
}
