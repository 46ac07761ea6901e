/*
 * Keeps a per-organization inbox of conversations and their messages in the tenant database, with
 * summary counts, filtered paging, message storage, and per-conversation state changes such as
 * assignment, status, read, star and labels. Inbound messages go through
 * CreateOrGetConversationAsync to find or create the thread, then AddInboundMessageAsync, which
 * stores the message and may raise the conversation's priority by keyword match. Every change
 * method loads the conversation through the shared context, applies one entity method, and saves
 * once, so the message row and the conversation update are written together. The summary and list
 * queries skip archived conversations.
 */
using NorraTia.Application.Messaging.Queries;
using NorraTia.Application.DTOs.Dpp;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Dpp;

/// <summary>
/// Service implementation for unified DPP inbox operations.
/// </summary>
public class DppInboxService : IDppInboxService
{
    /// <summary>
    /// Shared by every method; each change method ends with a single SaveChangesAsync, so
    /// everything it tracked is written in one call.
    /// </summary>
    private readonly TenantDbContext _context;
    private readonly IConfiguration _configuration;
    private readonly ILogger<DppInboxService> _logger;

    public DppInboxService(
        TenantDbContext context,
        IConfiguration configuration,
        ILogger<DppInboxService> logger)
    {
        _context = context;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Loads every non-archived conversation of the organization and computes the counts in memory,
    /// so an empty inbox gives zeros and an empty ByPlatform dictionary.
    /// </summary>
    public async Task<InboxSummary> GetSummaryAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        var conversations = await _context.DppInboxConversations
            .Where(c => c.OrganizationId == organizationId && c.ArchivedAt == null)
            .ToListAsync(cancellationToken);

        // Only platforms with at least one conversation become keys; a platform with none is
        // absent rather than mapped to zero.
        var byPlatform = conversations
            .GroupBy(c => c.Platform)
            .ToDictionary(g => g.Key, g => g.Count());

        // UnreadCount sums each conversation's own unread counter, so two conversations with 3 and
        // 2 unread give 5, not 2. UnassignedCount only counts open conversations.
        // HighPriorityCount compares enum values, so it covers High and anything ranked above it.
        return new InboxSummary
        {
            TotalConversations = conversations.Count,
            OpenCount = conversations.Count(c => c.Status == DppInboxStatus.Open),
            UnreadCount = conversations.Sum(c => c.UnreadCount),
            UnassignedCount = conversations.Count(c => c.AssignedToUserId == null && c.Status == DppInboxStatus.Open),
            HighPriorityCount = conversations.Count(c => c.Priority >= DppInboxPriority.High),
            ByPlatform = byPlatform
        };
    }

    public async Task<PagedResult<DppInboxConversation>> GetConversationsAsync(
        Guid organizationId,
        InboxFilter filter,
        int page = 1,
        int pageSize = 20,
        CancellationToken cancellationToken = default)
    {
        // Labels are included so the returned page carries each conversation's labels. Each filter
        // below narrows the query further, so all filters that are set must match.
        var query = _context.DppInboxConversations
            .Include(c => c.Labels)
            .Where(c => c.OrganizationId == organizationId && c.ArchivedAt == null);

        // Apply filters
        if (filter.Status.HasValue)
            query = query.Where(c => c.Status == filter.Status.Value);

        if (filter.Platform.HasValue)
            query = query.Where(c => c.Platform == filter.Platform.Value);

        if (filter.MessageType.HasValue)
            query = query.Where(c => c.MessageType == filter.MessageType.Value);

        if (filter.AssignedToUserId.HasValue)
            query = query.Where(c => c.AssignedToUserId == filter.AssignedToUserId.Value);

        // Only true narrows the results; false or null leaves read and unread conversations both
        // in.
        if (filter.IsUnread == true)
            query = query.Where(c => c.UnreadCount > 0);

        if (filter.IsStarred == true)
            query = query.Where(c => c.IsStarred);

        // A conversation matches if it has any one of the requested labels, not all of them. A
        // null or empty list applies no label filter.
        if (filter.LabelIds?.Any() == true)
            query = query.Where(c => c.Labels.Any(l => filter.LabelIds.Contains(l.Id)));

        if (!string.IsNullOrEmpty(filter.SearchQuery))
        {
            // The search text and each field are lowercased, so matching ignores case. A hit in
            // any one of name, handle or last preview is enough, and null fields are skipped.
            var search = filter.SearchQuery.ToLower();
            query = query.Where(c =>
                (c.ContactName != null && c.ContactName.ToLower().Contains(search)) ||
                (c.ContactHandle != null && c.ContactHandle.ToLower().Contains(search)) ||
                (c.LastMessagePreview != null && c.LastMessagePreview.ToLower().Contains(search)));
        }

        // Counted before Skip and Take, so TotalCount is the number of all matches, not the size
        // of this page.
        var totalCount = await query.CountAsync(cancellationToken);
        // Pages are 1-based and newest activity first: page 3 with pageSize 20 skips 40 and
        // returns matches 41 to 60.
        var items = await query
            .OrderByDescending(c => c.LastMessageAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);

        return new PagedResult<DppInboxConversation>
        {
            Items = items,
            TotalCount = totalCount,
            Page = page,
            PageSize = pageSize
        };
    }

    /// <summary>
    /// Looks up by id alone, so archived conversations are returned too. The filtered include loads
    /// at most the 50 most recent messages; use GetMessagesAsync for older ones.
    /// </summary>
    public async Task<DppInboxConversation?> GetConversationAsync(Guid conversationId, CancellationToken cancellationToken = default)
    {
        return await _context.DppInboxConversations
            .Include(c => c.Labels)
            .Include(c => c.Messages.OrderByDescending(m => m.SentAt).Take(50))
            .FirstOrDefaultAsync(c => c.Id == conversationId, cancellationToken);
    }

    public async Task<List<DppInboxMessage>> GetMessagesAsync(
        Guid conversationId,
        int page = 1,
        int pageSize = 50,
        CancellationToken cancellationToken = default)
    {
        // Newest first, 1-based: page 1 is the latest 50 messages, page 2 skips those 50 and
        // returns the next 50.
        return await _context.DppInboxMessages
            .Where(m => m.ConversationId == conversationId)
            .OrderByDescending(m => m.SentAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);
    }

    public async Task<DppInboxConversation> CreateOrGetConversationAsync(
        Guid organizationId,
        DppPlatform platform,
        string externalThreadId,
        DppInboxMessageType messageType,
        string? contactName,
        string? contactHandle,
        CancellationToken cancellationToken = default)
    {
        // A thread is identified by organization, platform and external thread id together; the
        // same external id on another platform is a different conversation.
        var existing = await _context.DppInboxConversations
            .FirstOrDefaultAsync(c =>
                c.OrganizationId == organizationId &&
                c.Platform == platform &&
                c.ExternalThreadId == externalThreadId,
                cancellationToken);

        // On a match, the passed name and handle replace the stored ones, avatar and external id
        // are kept, and messageType is ignored. It is only used when a new conversation is
        // created.
        if (existing != null)
        {
            // Refresh contact info
            existing.UpdateContact(contactName, contactHandle, existing.ContactAvatarUrl, existing.ContactExternalId);
            await _context.SaveChangesAsync(cancellationToken);
            return existing;
        }

        var conversation = DppInboxConversation.Create(
            organizationId,
            platform,
            externalThreadId,
            messageType,
            contactName,
            contactHandle);

        _context.DppInboxConversations.Add(conversation);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Created inbox conversation {Id} for {Platform} thread {ThreadId}",
            conversation.Id, platform, externalThreadId);

        return conversation;
    }

    public async Task<DppInboxMessage> AddInboundMessageAsync(
        Guid conversationId,
        string content,
        DppInboxMessageType messageType,
        string? externalMessageId = null,
        string? mediaUrls = null,
        CancellationToken cancellationToken = default)
    {
        // FindAsync returns an already tracked instance first, so one created earlier in this
        // context is found without a new query.
        var conversation = await _context.DppInboxConversations.FindAsync(new object[] { conversationId }, cancellationToken)
            ?? throw new InvalidOperationException($"Conversation {conversationId} not found");

        var message = DppInboxMessage.CreateInbound(
            conversationId,
            content,
            messageType,
            externalMessageId,
            mediaUrls);

        // The new message and the conversation's last-message update are saved together by the
        // single SaveChangesAsync below.
        _context.DppInboxMessages.Add(message);
        conversation.RecordIncomingMessage(content);

        // Detect message priority using keyword matching
        var priority = DetectMessagePriority(content);
        if (priority > conversation.Priority)
        {
            conversation.SetPriority(priority);
            _logger.LogInformation("Auto-elevated conversation {Id} to priority {Priority}", conversationId, priority);
        }

        await _context.SaveChangesAsync(cancellationToken);

        return message;
    }

    /// <summary>
    /// Keyword-based priority detection for inbound messages.
    /// Upgrades conversation priority if message contains critical keywords.
    /// </summary>
    private static readonly string[] UrgentKeywords = new[]
    {
        "urgent", "asap", "emergency", "immediately", "critical", "help", "broken",
        "refund", "cancel", "lawyer", "sue"
    };

    /// <summary>
    /// The second tier is consulted only when no urgent keyword matched. Entries may be phrases,
    /// such as "not working", which must appear with exactly one space.
    /// </summary>
    private static readonly string[] HighPriorityKeywords = new[]
    {
        "issue", "problem", "not working", "disappointed", "frustrated", "angry",
        "complaint", "waiting", "days", "week"
    };

    /// <summary>
    /// Whole-word match: "help" does not hit "helpful", nor "sue" "issue" or "pursue", nor "days"
    /// "Sunday". Urgent is checked first, so a message with both lists' words
    /// is Urgent. Returns Normal when nothing matches, never anything lower.
    /// </summary>
    private static DppInboxPriority DetectMessagePriority(string content)
    {
        // The invariant lowercase matches the lowercase keyword lists. Each keyword is escaped and
        // wrapped in word boundaries, so regex symbols in a keyword are taken literally.
        var lower = content.ToLowerInvariant();

        if (UrgentKeywords.Any(k => Regex.IsMatch(lower, $@"\b{Regex.Escape(k)}\b")))
            return DppInboxPriority.Urgent;

        // Example: "Still waiting after 3 days" has no urgent word, then "waiting" matches, so the
        // result is High.
        if (HighPriorityKeywords.Any(k => Regex.IsMatch(lower, $@"\b{Regex.Escape(k)}\b")))
            return DppInboxPriority.High;

        return DppInboxPriority.Normal;
    }

    public async Task<DppInboxMessage> SendMessageAsync(
        Guid conversationId,
        string content,
        Guid sentByUserId,
        string? mediaUrls = null,
        CancellationToken cancellationToken = default)
    {
        var conversation = await _context.DppInboxConversations.FindAsync(new object[] { conversationId }, cancellationToken)
            ?? throw new InvalidOperationException($"Conversation {conversationId} not found");

        // The message type comes from the conversation, not the caller. Unlike inbound messages,
        // priority is not touched here.
        var message = DppInboxMessage.CreateOutbound(
            conversationId,
            content,
            sentByUserId,
            conversation.MessageType,
            mediaUrls);

        _context.DppInboxMessages.Add(message);
        conversation.RecordOutgoingMessage(content);
        await _context.SaveChangesAsync(cancellationToken);

        return message;
    }

    /// <summary>
    /// Assign, unassign, resolve, reopen, archive and star all follow this pattern: load by id,
    /// throw InvalidOperationException if it is absent, call one entity method, and save. The state
    /// rules live in those entity methods.
    /// </summary>
    public async Task AssignConversationAsync(Guid conversationId, Guid userId, CancellationToken cancellationToken = default)
    {
        var conversation = await _context.DppInboxConversations.FindAsync(new object[] { conversationId }, cancellationToken)
            ?? throw new InvalidOperationException($"Conversation {conversationId} not found");

        conversation.Assign(userId);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task UnassignConversationAsync(Guid conversationId, CancellationToken cancellationToken = default)
    {
        var conversation = await _context.DppInboxConversations.FindAsync(new object[] { conversationId }, cancellationToken)
            ?? throw new InvalidOperationException($"Conversation {conversationId} not found");

        conversation.Unassign();
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task ResolveConversationAsync(Guid conversationId, CancellationToken cancellationToken = default)
    {
        var conversation = await _context.DppInboxConversations.FindAsync(new object[] { conversationId }, cancellationToken)
            ?? throw new InvalidOperationException($"Conversation {conversationId} not found");

        conversation.Resolve();
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task ReopenConversationAsync(Guid conversationId, CancellationToken cancellationToken = default)
    {
        var conversation = await _context.DppInboxConversations.FindAsync(new object[] { conversationId }, cancellationToken)
            ?? throw new InvalidOperationException($"Conversation {conversationId} not found");

        conversation.Reopen();
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// GetSummaryAsync and GetConversationsAsync skip any conversation whose ArchivedAt is set, so
    /// an archived conversation leaves both views. GetConversationAsync still finds it by id.
    /// </summary>
    public async Task ArchiveConversationAsync(Guid conversationId, CancellationToken cancellationToken = default)
    {
        var conversation = await _context.DppInboxConversations.FindAsync(new object[] { conversationId }, cancellationToken)
            ?? throw new InvalidOperationException($"Conversation {conversationId} not found");

        conversation.Archive();
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task MarkAsReadAsync(Guid conversationId, CancellationToken cancellationToken = default)
    {
        var conversation = await _context.DppInboxConversations.FindAsync(new object[] { conversationId }, cancellationToken)
            ?? throw new InvalidOperationException($"Conversation {conversationId} not found");

        // The conversation-level flag and the message rows are updated in the same save, so they
        // stay consistent.
        conversation.MarkAsRead();

        // Mark unread inbound messages as read
        var unreadMessages = await _context.DppInboxMessages
            .Where(m => m.ConversationId == conversationId && m.ReadAt == null && m.Direction == DppMessageDirection.Inbound)
            .ToListAsync(cancellationToken);

        foreach (var message in unreadMessages)
        {
            message.MarkAsRead();
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task ToggleStarAsync(Guid conversationId, CancellationToken cancellationToken = default)
    {
        var conversation = await _context.DppInboxConversations.FindAsync(new object[] { conversationId }, cancellationToken)
            ?? throw new InvalidOperationException($"Conversation {conversationId} not found");

        conversation.ToggleStar();
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task AddLabelAsync(Guid conversationId, Guid labelId, CancellationToken cancellationToken = default)
    {
        // Labels must be loaded here, or the duplicate check below would see an empty collection.
        var conversation = await _context.DppInboxConversations
            .Include(c => c.Labels)
            .FirstOrDefaultAsync(c => c.Id == conversationId, cancellationToken)
            ?? throw new InvalidOperationException($"Conversation {conversationId} not found");

        // The label is looked up before the duplicate check, so an unknown label id throws even
        // when nothing would have been added.
        var label = await _context.DppInboxLabels.FindAsync(new object[] { labelId }, cancellationToken)
            ?? throw new InvalidOperationException($"Label {labelId} not found");

        // Adding a label the conversation already has does nothing and skips the save.
        if (!conversation.Labels.Any(l => l.Id == labelId))
        {
            conversation.Labels.Add(label);
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task RemoveLabelAsync(Guid conversationId, Guid labelId, CancellationToken cancellationToken = default)
    {
        // Labels are loaded so the one to detach can be found in the tracked collection.
        var conversation = await _context.DppInboxConversations
            .Include(c => c.Labels)
            .FirstOrDefaultAsync(c => c.Id == conversationId, cancellationToken)
            ?? throw new InvalidOperationException($"Conversation {conversationId} not found");

        // An unknown label id, or one not attached to this conversation, makes the call do nothing
        // instead of throwing, unlike AddLabelAsync.
        var label = conversation.Labels.FirstOrDefault(l => l.Id == labelId);
        if (label != null)
        {
            conversation.Labels.Remove(label);
            await _context.SaveChangesAsync(cancellationToken);
        }
    }
}
