/*
 * Models one thread in a unified social inbox for an organization, keyed by platform and external
 * thread id. The thread carries contact details, status, priority, assignment and unread tracking.
 * Create starts it as Open with Normal priority and LastMessageAt set to now.
 * RecordIncomingMessage and RecordOutgoingMessage keep the last-message summary current; only
 * incoming messages raise the unread count and pull a Resolved thread back to Open, and MarkAsRead
 * resets the count. The remaining methods switch status, assignment, star, mute and post link,
 * each stamping UpdatedAt. These methods do not add to the Messages collection.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Represents a conversation/thread in the unified social inbox.
/// </summary>
public class DppInboxConversation : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization? Organization { get; private set; }

    public DppPlatform Platform { get; private set; }
    public string ExternalThreadId { get; private set; } = string.Empty;
    public DppInboxMessageType MessageType { get; private set; }

    public string? ContactName { get; private set; }
    public string? ContactHandle { get; private set; }
    public string? ContactAvatarUrl { get; private set; }
    public string? ContactExternalId { get; private set; }

    public DppInboxStatus Status { get; private set; }
    public DppInboxPriority Priority { get; private set; }

    public Guid? AssignedToUserId { get; private set; }

    public DateTime LastMessageAt { get; private set; }
    public string? LastMessagePreview { get; private set; }
    public DppMessageDirection LastMessageDirection { get; private set; }
    /// <summary>
    /// Rises by one for each incoming message and returns to zero only through MarkAsRead; outgoing
    /// messages leave it unchanged.
    /// </summary>
    public int UnreadCount { get; private set; }

    public bool IsStarred { get; private set; }
    public bool IsMuted { get; private set; }

    public Guid? PostId { get; private set; }
    public virtual DppSocialPost? Post { get; private set; }

    public DateTime? ArchivedAt { get; private set; }

    public virtual ICollection<DppInboxMessage> Messages { get; private set; } = new List<DppInboxMessage>();
    public virtual ICollection<DppInboxLabel> Labels { get; private set; } = new List<DppInboxLabel>();

    public DppInboxConversation()
    {
    }

    public static DppInboxConversation Create(
        Guid organizationId,
        DppPlatform platform,
        string externalThreadId,
        DppInboxMessageType messageType,
        string? contactName = null,
        string? contactHandle = null)
    {
        return new DppInboxConversation
        {
            OrganizationId = organizationId,
            Platform = platform,
            ExternalThreadId = externalThreadId,
            MessageType = messageType,
            ContactName = contactName,
            ContactHandle = contactHandle,
            Status = DppInboxStatus.Open,
            Priority = DppInboxPriority.Normal,
            LastMessageAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// All four contact fields are replaced together, so a null argument clears that field.
    /// </summary>
    public void UpdateContact(string? name, string? handle, string? avatarUrl, string? externalId)
    {
        ContactName = name;
        ContactHandle = handle;
        ContactAvatarUrl = avatarUrl;
        ContactExternalId = externalId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordIncomingMessage(string? preview)
    {
        LastMessageAt = DateTime.UtcNow;
        // Previews longer than 200 characters keep their first 200, so a 350-character text is cut
        // to 200. A null preview stays null because the null-conditional length makes the
        // comparison false.
        LastMessagePreview = preview?.Length > 200 ? preview[..200] : preview;
        LastMessageDirection = DppMessageDirection.Inbound;
        UnreadCount++;

        // Only Resolved threads reopen; an Archived thread stays Archived when a new incoming
        // message arrives.
        if (Status == DppInboxStatus.Resolved)
        {
            Status = DppInboxStatus.Open;
        }

        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordOutgoingMessage(string? preview)
    {
        LastMessageAt = DateTime.UtcNow;
        // Unlike incoming messages, this leaves UnreadCount and Status as they are.
        LastMessagePreview = preview?.Length > 200 ? preview[..200] : preview;
        LastMessageDirection = DppMessageDirection.Outbound;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkAsRead()
    {
        UnreadCount = 0;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Assign(Guid userId)
    {
        AssignedToUserId = userId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Unassign()
    {
        AssignedToUserId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Resolve()
    {
        Status = DppInboxStatus.Resolved;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Reopen()
    {
        Status = DppInboxStatus.Open;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// ArchivedAt is set here, and neither Reopen nor Resolve clears it.
    /// </summary>
    public void Archive()
    {
        Status = DppInboxStatus.Archived;
        ArchivedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPriority(DppInboxPriority priority)
    {
        Priority = priority;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Flips the flag, so two calls restore the original value; ToggleMute works the same way.
    /// </summary>
    public void ToggleStar()
    {
        IsStarred = !IsStarred;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ToggleMute()
    {
        IsMuted = !IsMuted;
        UpdatedAt = DateTime.UtcNow;
    }

    public void LinkToPost(Guid postId)
    {
        PostId = postId;
        UpdatedAt = DateTime.UtcNow;
    }
}
