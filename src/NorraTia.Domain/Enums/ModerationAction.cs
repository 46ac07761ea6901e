namespace NorraTia.Domain.Enums;

/// <summary>
/// Moderation action types. <see cref="None"/> and <see cref="NoAction"/> share value 0.
/// </summary>
public enum ModerationAction
{
    /// <summary>No moderation action required.</summary>
    None = 0,

    /// <summary>No moderation action required (alias of <see cref="None"/>).</summary>
    NoAction = 0,

    /// <summary>Content should be removed.</summary>
    RemoveContent = 1,

    /// <summary>Content removal.</summary>
    ContentRemoval = 2,

    /// <summary>User should be warned.</summary>
    WarnUser = 3,

    /// <summary>Warning issued to a user.</summary>
    Warning = 4,

    /// <summary>User should be suspended.</summary>
    SuspendUser = 5,

    /// <summary>Temporary ban applied to a user.</summary>
    TemporaryBan = 6,

    /// <summary>Ban user.</summary>
    BanUser = 7,

    /// <summary>Permanent ban applied to a user.</summary>
    PermanentBan = 8,

    /// <summary>Edit content rather than removing it.</summary>
    EditContent = 9,

    /// <summary>Content should be hidden.</summary>
    HideContent = 10,

    /// <summary>Case dismissed without action.</summary>
    Dismiss = 11,

    /// <summary>Case escalated to a higher authority.</summary>
    Escalate = 12,

    /// <summary>Content has been restored.</summary>
    RestoreContent = 13,
    BannedUser = 14,
    NoActionNeeded = 15,
    ContentFlagged = 16
}
