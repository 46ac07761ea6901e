using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// Counts over an organisation's open (non-archived) inbox conversations.
/// </summary>
public class InboxSummary
{
    public int TotalConversations { get; set; }
    public int OpenCount { get; set; }
    public int UnreadCount { get; set; }
    public int UnassignedCount { get; set; }
    public int HighPriorityCount { get; set; }
    public Dictionary<DppPlatform, int> ByPlatform { get; set; } = new();
}

/// <summary>
/// Optional filters for listing inbox conversations; unset members do not filter.
/// </summary>
public class InboxFilter
{
    public DppInboxStatus? Status { get; set; }
    public DppPlatform? Platform { get; set; }
    public DppInboxMessageType? MessageType { get; set; }
    public Guid? AssignedToUserId { get; set; }
    public bool? IsUnread { get; set; }
    public bool? IsStarred { get; set; }
    public List<Guid>? LabelIds { get; set; }
    public string? SearchQuery { get; set; }
}
