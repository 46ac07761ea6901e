/*
 * Tracks one user's progress through one walkthrough identified by key: the last step number plus
 * separate completed and dismissed flags, each changed by its own method without reference to the
 * others.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Tracks user progress through welcome/feature walkthroughs.
/// Each user can have multiple walkthroughs identified by key.
/// </summary>
public class UserWalkthroughProgress : BaseEntity
{
    public Guid UserId { get; private set; }
    public string WalkthroughKey { get; private set; } = string.Empty;
    public bool IsCompleted { get; private set; }
    public bool IsDismissed { get; private set; }
    public int LastCompletedStep { get; private set; }

    private UserWalkthroughProgress() { } // EF Core constructor

    public static UserWalkthroughProgress Create(Guid userId, string walkthroughKey) =>
        new UserWalkthroughProgress
        {
            UserId = userId,
            WalkthroughKey = walkthroughKey,
            IsCompleted = false,
            IsDismissed = false,
            LastCompletedStep = 0,
            CreatedAt = DateTime.UtcNow
        };

    /// <summary>
    /// Overwrites the value with the given number, so it can move backwards or skip ahead; no range
    /// is checked.
    /// </summary>
    public void CompleteStep(int stepNumber)
    {
        LastCompletedStep = stepNumber;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Leaves LastCompletedStep unchanged and does not clear IsDismissed.
    /// </summary>
    public void Complete()
    {
        IsCompleted = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Dismiss()
    {
        IsDismissed = true;
        UpdatedAt = DateTime.UtcNow;
    }
}
