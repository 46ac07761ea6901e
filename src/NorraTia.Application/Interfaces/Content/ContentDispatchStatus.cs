namespace NorraTia.Application.Interfaces.Content;

/// <summary>Why (and whether) a dispatch is still driving.</summary>
public enum ContentDispatchStatus
{
    /// <summary>Stepping still needed.</summary>
    NotStarted,
    /// <summary>
    /// Between NotStarted and Completed; only Aborted and Completed end a dispatch.
    /// </summary>
    Running,
    /// <summary>No step/choice remains; surface marked complete.</summary>
    Completed,
    /// <summary>Recovery could not apply the cursor rule (deleted section/segment, or
    /// atomic surface holding a cursor) — presentation disables.</summary>
    Aborted,
    Stopped
}
