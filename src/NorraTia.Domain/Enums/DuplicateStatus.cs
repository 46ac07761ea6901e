namespace NorraTia.Domain.Enums;

/// <summary>
/// Lifecycle status of a duplicate detection suspect.
/// </summary>
public enum DuplicateStatus
{
    /// <summary>Suspect has been flagged but not yet reviewed by a curator or Identity Keeper.</summary>
    Pending = 0,

    /// <summary>Curator confirmed the suspect as a genuine duplicate.</summary>
    Confirmed = 1,

    /// <summary>Curator reviewed and dismissed the suspect as a false positive.</summary>
    Dismissed = 2,

    /// <summary>Curator marked the suspect as merged (entries consolidated externally).</summary>
    Merged = 3
}
