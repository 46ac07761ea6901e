/*
 * Records which notifications a user wants for either a whole forum category or a single thread.
 * Each factory sets just one of ForumId and ForumThreadId. Both factories turn on mention and
 * reply-to-me notifications. SubscribeForum lets the caller choose the new-thread and new-post
 * flags, while SubscribeThread sets only the new-post flag. UpdatePreferences later overwrites all
 * four flags together.
 */
namespace NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;

using NorraTia.SharedKernel;

/// <summary>
/// User subscription to notifications for a forum or thread.
/// </summary>
public class ForumSubscription : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    /// <summary>
    /// Set only by SubscribeForum, and null for thread subscriptions.
    /// </summary>
    public Guid? ForumId { get; private set; }
    public virtual ForumCategory? Forum { get; private set; }

    /// <summary>
    /// Set only by SubscribeThread, and null for forum subscriptions.
    /// </summary>
    public Guid? ForumThreadId { get; private set; }
    public virtual ForumThread? ForumThread { get; private set; }

    public Guid UserId { get; private set; }
    public virtual ApplicationUser User { get; private set; } = null!;

    public bool NotifyOnNewThreads { get; private set; }
    public bool NotifyOnNewPosts { get; private set; }
    public bool NotifyOnMentions { get; private set; }
    public bool NotifyOnRepliesToMe { get; private set; }

    private ForumSubscription() { }

    /// <summary>
    /// With the defaults, SubscribeForum(org, forum, user) yields all four notification flags true.
    /// </summary>
    public static ForumSubscription SubscribeForum(Guid organizationId, Guid forumId, Guid userId, bool notifyOnNewThreads = true, bool notifyOnNewPosts = true)
    {
        return new ForumSubscription
        {
            OrganizationId = organizationId,
            ForumId = forumId,
            UserId = userId,
            NotifyOnNewThreads = notifyOnNewThreads,
            NotifyOnNewPosts = notifyOnNewPosts,
            NotifyOnMentions = true,
            NotifyOnRepliesToMe = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// NotifyOnNewThreads is not set here, so it keeps the bool default of false.
    /// </summary>
    public static ForumSubscription SubscribeThread(Guid organizationId, Guid threadId, Guid userId, bool notifyOnPosts = true)
    {
        return new ForumSubscription
        {
            OrganizationId = organizationId,
            ForumThreadId = threadId,
            UserId = userId,
            NotifyOnNewPosts = notifyOnPosts,
            NotifyOnMentions = true,
            NotifyOnRepliesToMe = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Every flag is replaced on each call, so callers must pass the current value for any flag
    /// they mean to keep.
    /// </summary>
    public void UpdatePreferences(bool notifyOnNewThreads, bool notifyOnNewPosts, bool notifyOnMentions, bool notifyOnRepliesToMe)
    {
        NotifyOnNewThreads = notifyOnNewThreads;
        NotifyOnNewPosts = notifyOnNewPosts;
        NotifyOnMentions = notifyOnMentions;
        NotifyOnRepliesToMe = notifyOnRepliesToMe;
        UpdatedAt = DateTime.UtcNow;
    }
}
