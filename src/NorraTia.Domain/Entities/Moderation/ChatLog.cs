/*
 * Records one chat message for an organization and tracks its moderation state. Create captures
 * the sender, channel and content, and stamps both SentAt and CreatedAt with UTC now.
 * MarkModerated, SetModerationScores, SetFilteredContent, RecordReport and MarkAsDeleted then each
 * update their own group of fields and refresh UpdatedAt. None of these methods checks the state
 * left by another, so they can run in any order.
 */
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Domain.Entities.Moderation;

/// <summary>
/// Logs all chat messages for moderation and compliance
/// </summary>
public class ChatLog : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public Guid SenderId { get; private set; }
    public Guid? ChannelId { get; private set; }
    public string ChannelType { get; private set; } = string.Empty; // "general", "private", "group", "dm"
    public string MessageContent { get; private set; } = string.Empty;
    /// <summary>
    /// Derived once in Create from string.Length, so it counts UTF-16 code units. A null content
    /// gives 0 through the null-coalescing fallback.
    /// </summary>
    public int MessageLength { get; private set; }

    // Context
    public Guid? GameSessionId { get; private set; }
    public Guid? RoomId { get; private set; }
    public Guid? RecipientId { get; private set; } // For DMs

    // Moderation
    public bool IsModerated { get; private set; }
    public string? ModerationStatus { get; private set; } // "allowed", "filtered", "blocked", "pending"
    public string? AutoModeratedReason { get; private set; }
    public bool ContainsProfanity { get; private set; }
    public decimal? ToxicityScore { get; private set; } // 0-100
    public decimal? SpamScore { get; private set; } // 0-100
    public bool HasPersonalInfo { get; private set; }

    // Filtered Content
    public string? OriginalContent { get; private set; }
    public string? FilteredContent { get; private set; } // Censored version
    public string? FilteredWords { get; private set; } // JSON array

    // Reports
    public int ReportedCount { get; private set; }
    public DateTime? FirstReportedAt { get; private set; }
    public bool HasActiveReport { get; private set; }

    // Deletion
    public Guid? DeletedByUserId { get; private set; }
    public string? DeletionReason { get; private set; }

    // Timestamps
    public DateTime SentAt { get; private set; }

    private ChatLog() { }

    public static ChatLog Create(
        Guid organizationId,
        Guid senderId,
        string channelType,
        string messageContent,
        Guid? channelId = null,
        Guid? recipientId = null)
    {
        return new ChatLog
        {
            OrganizationId = organizationId,
            SenderId = senderId,
            ChannelType = channelType,
            MessageContent = messageContent,
            MessageLength = messageContent?.Length ?? 0,
            ChannelId = channelId,
            RecipientId = recipientId,
            SentAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// IsModerated becomes true for any status passed in, including "pending". The reason is
    /// overwritten on every call, so omitting it clears any earlier reason.
    /// </summary>
    public void MarkModerated(string status, string? reason = null)
    {
        IsModerated = true;
        ModerationStatus = status;
        AutoModeratedReason = reason;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// All four values are replaced together, so a later call fully overrides an earlier one,
    /// including setting a score back to null.
    /// </summary>
    public void SetModerationScores(
        bool containsProfanity,
        decimal? toxicityScore,
        decimal? spamScore,
        bool hasPersonalInfo)
    {
        ContainsProfanity = containsProfanity;
        ToxicityScore = toxicityScore;
        SpamScore = spamScore;
        HasPersonalInfo = hasPersonalInfo;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Both content strings are always replaced. FilteredWords is written only when the list has at
    /// least one entry, so a null or empty list leaves any earlier JSON in place. For example, a
    /// two-word list is stored as a JSON array of those two strings.
    /// </summary>
    public void SetFilteredContent(string originalContent, string filteredContent, List<string>? filteredWords = null)
    {
        OriginalContent = originalContent;
        FilteredContent = filteredContent;

        if (filteredWords != null && filteredWords.Any())
        {
            FilteredWords = JsonSerializer.Serialize(filteredWords);
        }

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Each call adds one to ReportedCount, while FirstReportedAt is set only on the first call.
    /// For example, three reports leave the count at 3 with the timestamp taken from the first
    /// report.
    /// </summary>
    public void RecordReport()
    {
        ReportedCount++;

        if (!FirstReportedAt.HasValue)
        {
            FirstReportedAt = DateTime.UtcNow;
        }

        HasActiveReport = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Marks the row deleted by stamping DeletedAt, which is inherited from the base entity, and
    /// records who deleted it and why. The message content fields stay as they are.
    /// </summary>
    public void MarkAsDeleted(Guid deletedBy, string reason)
    {
        DeletedAt = DateTime.UtcNow;
        DeletedByUserId = deletedBy;
        DeletionReason = reason;
        UpdatedAt = DateTime.UtcNow;
    }
}
