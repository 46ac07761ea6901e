using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a like on a forum thread.
/// </summary>
public class ThreadLike : BaseEntity
{
    /// <summary>
    /// Thread this like belongs to
    /// </summary>
    public Guid ThreadId { get; private set; }

    /// <summary>
    /// User who liked the thread
    /// </summary>
    public Guid UserId { get; private set; }
    public virtual ForumThread Thread { get; private set; } = null!;

    // Private constructor for EF Core
    private ThreadLike() { }

    /// <summary>
    /// Duplicate likes by the same user on the same thread are not prevented here.
    /// </summary>
    public static ThreadLike Create(Guid threadId, Guid userId)
    {
        if (threadId == Guid.Empty)
            throw new ArgumentException("Thread ID is required", nameof(threadId));

        if (userId == Guid.Empty)
            throw new ArgumentException("User ID is required", nameof(userId));

        return new ThreadLike
        {
            Id = Guid.NewGuid(),
            ThreadId = threadId,
            UserId = userId,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }
}
