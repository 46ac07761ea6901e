/*
 * Implements private messaging on the application database context. It creates direct and group
 * conversations; sends, edits, deletes and reads messages; and keeps per-participant settings such
 * as archive, mute, leave and the admin flag. Most methods load ConversationParticipant or
 * PrivateMessage rows, change those tracked entities and persist them with one SaveChangesAsync
 * call on the shared context. Sending a message runs a fixed chain of checks before it adds the
 * message, updates the conversation summary and raises the other participants' unread counters.
 * Notifications for new and edited messages go through INotificationService, and their failures
 * are logged rather than thrown. The organization comes from ICurrentUserService when a
 * conversation is created and from the conversation itself afterwards.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using NorraTia.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace NorraTia.Application.Services;

/// <summary>
/// Service for managing private messages and conversations.
/// </summary>
public class MessagingService : IMessagingService
{
    /// <summary>
    /// The shared context acts as the unit of work: methods change tracked entities, and nothing
    /// reaches the database until SaveChangesAsync is called.
    /// </summary>
    private readonly IApplicationDbContext _dbContext;
    private readonly ILogger<MessagingService> _logger;
    /// <summary>
    /// Supplies the OrganizationId stamped on new conversations and the UserId used as the group
    /// creator.
    /// </summary>
    private readonly ICurrentUserService _currentUserService;
    private readonly INotificationService _notificationService;
    
    // Constants for messaging limits
    private const int MaxMessageLength = 10000;
    /// <summary>
    /// Checked against the list as passed in, before duplicates are removed and before the creator
    /// is added.
    /// </summary>
    private const int MaxGroupParticipants = 50;
    /// <summary>
    /// Counted only for the initiating user's participations that have not left, in
    /// CreateDirectConversationAsync; the other user's count is not checked.
    /// </summary>
    private const int MaxConversationsPerUser = 500;
    /// <summary>
    /// Counted over all of the sender's conversations in a sliding one-minute window, so the 31st
    /// message within 60 seconds is rejected.
    /// </summary>
    private const int MaxMessagesPerMinute = 30;
    /// <summary>
    /// Enforced only for Attachment and Image messages whose content parses as a JSON list of
    /// AttachmentInfo.
    /// </summary>
    private const int MaxAttachmentsPerMessage = 10;
    private const int MaxGroupTitleLength = 100;
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes; the error text divides back by 1024 * 1024 to show
    /// 10MB.
    /// </summary>
    private const long MaxAttachmentSizeBytes = 10 * 1024 * 1024; // 10MB

    public MessagingService(
        IApplicationDbContext dbContext, 
        ILogger<MessagingService> logger,
        ICurrentUserService currentUserService,
        INotificationService notificationService)
    {
        _dbContext = dbContext;
        _logger = logger;
        _currentUserService = currentUserService;
        _notificationService = notificationService;
    }

    #region Conversation Management

    public async Task<MessageConversation> CreateDirectConversationAsync(Guid user1Id, Guid user2Id)
    {
        // Equal ids are rejected before any database query runs.
        if (user1Id == user2Id)
            throw new ArgumentException("Cannot create conversation with yourself");

        // Check user conversation limit
        var conversationCount = await _dbContext.ConversationParticipants
            .CountAsync(p => p.UserId == user1Id && !p.HasLeft);
        // With 500 active participations the 501st conversation is refused, even if it would only
        // resurface an existing one.
        if (conversationCount >= MaxConversationsPerUser)
            throw new InvalidOperationException($"Maximum conversation limit of {MaxConversationsPerUser} reached");

        var organizationId = _currentUserService.OrganizationId;

        // Check if either user has blocked the other
        var isBlocked = await IsUserBlocked(organizationId, user1Id, user2Id);
        // Blocking in either direction stops creation, and it is checked before the lookup of an
        // existing conversation, so a blocked pair cannot reopen an old one either.
        if (isBlocked)
            throw new InvalidOperationException("Cannot start conversation with this user");

        // Check if direct conversation already exists
        var existing = await GetDirectConversationAsync(user1Id, user2Id);
        // GetDirectConversationAsync does not filter on HasLeft, so a conversation that user1 left
        // is still found and reused rather than duplicated for the same pair.
        if (existing != null)
        {
            // Resurface if user had left
            var participant = await _dbContext.ConversationParticipants
                .FirstOrDefaultAsync(p => p.ConversationId == existing.Id && p.UserId == user1Id && p.HasLeft);
            // Only user1's row is restored, with JoinedAt reset to now; if user2 had left, their
            // row stays as it is.
            if (participant != null)
            {
                participant.HasLeft = false;
                participant.JoinedAt = DateTime.UtcNow;
                await _dbContext.SaveChangesAsync();
            }
            // An existing conversation is returned without adding another system message.
            return existing;
        }

        // Create new conversation
        var conversation = MessageConversation.CreateDirect(user1Id, user2Id, organizationId);
        // The system message below references conversation.Id before anything is saved, so the
        // conversation and its first message are inserted together by the single SaveChangesAsync;
        // the message is attributed to user1.
        _dbContext.MessageConversations.Add(conversation);
        
        // Send initial system message
        var systemMessage = PrivateMessage.Create(
            conversation.Id,
            user1Id,
            "Conversation started",
            organizationId,
            MessageType.System
        );
        _dbContext.PrivateMessages.Add(systemMessage);
        
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Created direct conversation {ConversationId} between {User1Id} and {User2Id}", 
            conversation.Id, user1Id, user2Id);

        return conversation;
    }

    /// <summary>
    /// Returns true if either user blocked the other, within one organization only; blocks recorded
    /// under another organization are ignored.
    /// </summary>
    private async Task<bool> IsUserBlocked(Guid organizationId, Guid userId, Guid targetUserId)
    {
        return await _dbContext.UserBlocks
            .AnyAsync(ub => ub.OrganizationId == organizationId &&
                           ((ub.BlockerUserId == targetUserId && ub.BlockedUserId == userId) ||
                            (ub.BlockerUserId == userId && ub.BlockedUserId == targetUserId)));
    }

    public async Task<MessageConversation> CreateGroupConversationAsync(string title, List<Guid> participantIds)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Group title is required", nameof(title));

        if (title.Length > MaxGroupTitleLength)
            throw new ArgumentException($"Group title cannot exceed {MaxGroupTitleLength} characters", nameof(title));

        // The count checks see the raw list. For example, [A, A] passes as two entries, Distinct
        // then reduces it to [A], and if the current user is B the creator is appended, giving [A,
        // B].
        if (participantIds == null || participantIds.Count < 2)
            throw new ArgumentException("At least 2 participants required for a group conversation", nameof(participantIds));

        if (participantIds.Count > MaxGroupParticipants)
            throw new ArgumentException($"Group conversations cannot exceed {MaxGroupParticipants} participants", nameof(participantIds));

        // Remove duplicates
        participantIds = participantIds.Distinct().ToList();

        // Get current user - if not set, use the first participant as creator
        var currentUserId = _currentUserService.UserId;
        // When no current user is known (Guid.Empty), the first distinct participant becomes
        // creator and admin.
        if (currentUserId == Guid.Empty)
        {
            // Fallback: use the first participant as the group creator
            currentUserId = participantIds.First();
        }

        // Ensure creator is in participants list
        if (!participantIds.Contains(currentUserId))
        {
            // This runs after the size checks, so the final participant count can be one more than
            // the list that was validated.
            participantIds.Add(currentUserId);
        }

        var organizationId = _currentUserService.OrganizationId;

        // Create group conversation
        var conversation = MessageConversation.CreateGroup(title, organizationId, participantIds);
        // First throws InvalidOperationException if the created conversation holds no participant
        // for the creator; the creator is the only admin set here.
        conversation.Participants.First(p => p.UserId == currentUserId).IsAdmin = true;
        _dbContext.MessageConversations.Add(conversation);

        // Send initial system message
        var systemMessage = PrivateMessage.Create(
            conversation.Id,
            currentUserId,
            $"Group '{title}' created with {participantIds.Count} participants",
            conversation.OrganizationId,
            MessageType.System
        );
        _dbContext.PrivateMessages.Add(systemMessage);

        // One save inserts the conversation, its participants as built by CreateGroup, and the
        // system message.
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("Created group conversation {ConversationId} '{Title}' with {Count} participants", 
            conversation.Id, title, participantIds.Count);

        return conversation;
    }

    /// <summary>
    /// Builds a relative avatar path with the title percent-encoded by Uri.EscapeDataString; for
    /// example, 'Team A' becomes /api/avatar/group/Team%20A.
    /// </summary>
    private string GenerateDefaultGroupAvatar(string title)
    {
        return "/api/avatar/group/" + Uri.EscapeDataString(title);
    }

    /// <summary>
    /// Returns null when nothing matches; it eagerly loads participants with their users and every
    /// message, without paging.
    /// </summary>
    public async Task<MessageConversation> GetConversationAsync(Guid conversationId)
    {
        return await _dbContext.MessageConversations
            .Include(c => c.Participants)
                .ThenInclude(p => p.User)
            .Include(c => c.Messages)
            .FirstOrDefaultAsync(c => c.Id == conversationId);
    }

    /// <summary>
    /// Matches the first non-group conversation that contains both users, counting participants who
    /// have left; returns null if there is none.
    /// </summary>
    public async Task<MessageConversation> GetDirectConversationAsync(Guid user1Id, Guid user2Id)
    {
        // Find conversation where both users are participants and it's not a group
        return await _dbContext.MessageConversations
            .Include(c => c.Participants)
            .Where(c => !c.IsGroup &&
                       c.Participants.Any(p => p.UserId == user1Id) &&
                       c.Participants.Any(p => p.UserId == user2Id))
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Get all active conversations for a user, ordered by most recent message.
    /// </summary>
    public async Task<IEnumerable<MessageConversation>> GetUserConversationsAsync(Guid userId, bool includeArchived = false)
    {
        // A user who has left is excluded entirely, even when includeArchived is true.
        var query = _dbContext.MessageConversations
            .Include(c => c.Participants)
                .ThenInclude(p => p.User)
            .Where(c => c.Participants.Any(p => p.UserId == userId && !p.HasLeft));

        if (!includeArchived)
        {
            // A conversation is hidden either when it is archived globally (conversation flag) or
            // when only this user archived it (participant flag).
            query = query.Where(c => !c.IsArchived &&
                                     !c.Participants.Any(p => p.UserId == userId && p.IsArchived));
        }

        // Newest activity first, by the conversation's LastMessageAt.
        return await query
            .OrderByDescending(c => c.LastMessageAt)
            .ToListAsync();
    }

    /// <summary>
    /// Archiving is per participant and hides the conversation only for this user. A missing
    /// participant row is a silent no-op, as in the unarchive, mute and unmute methods below.
    /// </summary>
    public async Task ArchiveConversationAsync(Guid conversationId, Guid userId)
    {
        var participant = await _dbContext.ConversationParticipants
            .FirstOrDefaultAsync(p => p.ConversationId == conversationId && p.UserId == userId);

        if (participant != null)
        {
            participant.IsArchived = true;
            await _dbContext.SaveChangesAsync();
        }
    }

    public async Task UnarchiveConversationAsync(Guid conversationId, Guid userId)
    {
        var participant = await _dbContext.ConversationParticipants
            .FirstOrDefaultAsync(p => p.ConversationId == conversationId && p.UserId == userId);

        if (participant != null)
        {
            participant.IsArchived = false;
            await _dbContext.SaveChangesAsync();
        }
    }

    /// <summary>
    /// In groups a muted participant cannot send (see SendMessageAsync). In any conversation, a
    /// muted participant gets no new-message notifications.
    /// </summary>
    public async Task MuteConversationAsync(Guid conversationId, Guid userId)
    {
        var participant = await _dbContext.ConversationParticipants
            .FirstOrDefaultAsync(p => p.ConversationId == conversationId && p.UserId == userId);

        if (participant != null)
        {
            participant.IsMuted = true;
            await _dbContext.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Unmute a conversation to resume notifications.
    /// </summary>
    public async Task UnmuteConversationAsync(Guid conversationId, Guid userId)
    {
        var participant = await _dbContext.ConversationParticipants
            .FirstOrDefaultAsync(p => p.ConversationId == conversationId && p.UserId == userId);

        if (participant != null)
        {
            participant.IsMuted = false;
            await _dbContext.SaveChangesAsync();
        }
    }

    /// <summary>
    /// The row is kept after Leave, so CreateDirectConversationAsync can later clear HasLeft for a
    /// direct chat.
    /// </summary>
    public async Task LeaveConversationAsync(Guid conversationId, Guid userId)
    {
        var participant = await _dbContext.ConversationParticipants
            .FirstOrDefaultAsync(p => p.ConversationId == conversationId && p.UserId == userId);

        if (participant != null)
        {
            participant.Leave();
            await _dbContext.SaveChangesAsync();
        }
    }

    #endregion

    #region Message Operations

    /// <summary>
    /// Checks run in a fixed order and throw on the first failure, with the cheap argument checks
    /// before any query. Only Text messages need non-blank content; other types may pass null,
    /// which is stored as an empty string.
    /// </summary>
    public async Task<PrivateMessage> SendMessageAsync(
        Guid conversationId,
        Guid senderId,
        string content,
        MessageType type = MessageType.Text,
        Guid? replyToMessageId = null)
    {
        // Validate input
        if (string.IsNullOrWhiteSpace(content) && type == MessageType.Text)
            throw new ArgumentException("Message content is required for text messages", nameof(content));

        // The length limit applies to every type, including JSON attachment lists.
        if (content != null && content.Length > MaxMessageLength)
            throw new ArgumentException($"Message cannot exceed {MaxMessageLength} characters", nameof(content));

        // Check conversation exists and user is participant
        var conversation = await _dbContext.MessageConversations
            .Include(c => c.Participants)
            .FirstOrDefaultAsync(c => c.Id == conversationId);

        if (conversation == null)
            throw new InvalidOperationException($"Conversation {conversationId} not found");

        // The sender needs a participant row that has not left; a former participant gets
        // UnauthorizedAccessException.
        var participant = conversation.Participants.FirstOrDefault(p => p.UserId == senderId && !p.HasLeft);
        if (participant == null)
            throw new UnauthorizedAccessException("You are not a participant in this conversation");

        // Check if user is muted in this conversation
        if (conversation.IsGroup && participant.IsMuted)
            throw new InvalidOperationException("You are muted in this group conversation");

        // Check rate limit: max messages per minute
        var recentMessageCount = await _dbContext.PrivateMessages
            .CountAsync(m => m.SenderId == senderId && m.SentAt >= DateTime.UtcNow.AddMinutes(-1));

        // Worked example: with 30 messages from this sender in the previous 60 seconds the count
        // is 30 and the send fails; with 29 it succeeds.
        if (recentMessageCount >= MaxMessagesPerMinute)
            throw new InvalidOperationException($"Rate limit exceeded. Maximum {MaxMessagesPerMinute} messages per minute.");

        // Validate reply-to message exists in this conversation
        if (replyToMessageId.HasValue)
        {
            // The reply target must belong to this same conversation; a message soft-deleted by
            // its sender still qualifies.
            var replyToMessage = await _dbContext.PrivateMessages
                .FirstOrDefaultAsync(m => m.Id == replyToMessageId.Value && m.ConversationId == conversationId);
            
            if (replyToMessage == null)
                throw new InvalidOperationException($"Reply message {replyToMessageId} not found in this conversation");
        }

        // Deduplication: Check for duplicate messages (same content in last 10 seconds)
        var isDuplicate = await _dbContext.PrivateMessages
            .AnyAsync(m => m.SenderId == senderId &&
                          m.Content == content &&
                          m.SentAt >= DateTime.UtcNow.AddSeconds(-10));

        // The same sender sending exactly the same content within the last 10 seconds is rejected
        // in any conversation, not only this one.
        if (isDuplicate)
            throw new InvalidOperationException("Duplicate message detected. Please wait before sending again.");

        // Check if blocked (for direct messages)
        if (!conversation.IsGroup)
        {
            // Takes the first participant whose UserId differs from the sender; First throws if
            // the conversation has no such participant.
            var otherParticipantId = conversation.Participants.First(p => p.UserId != senderId).UserId;
            var isBlocked = await IsUserBlocked(conversation.OrganizationId, senderId, otherParticipantId);
            if (isBlocked)
                throw new InvalidOperationException("Cannot send messages to this user");
        }

        // Validate attachments count (if type is attachment)
        if (type == MessageType.Attachment || type == MessageType.Image)
        {
            // Content that is empty or not a valid JSON array of AttachmentInfo yields an empty
            // list, so both the count and size checks pass for it.
            var attachments = ParseAttachments(content);
            if (attachments.Count > MaxAttachmentsPerMessage)
                throw new InvalidOperationException($"Maximum {MaxAttachmentsPerMessage} attachments per message");

            foreach (var attachment in attachments)
            {
                // The limit is per attachment, not a total: two 8MB attachments pass.
                if (attachment.Size > MaxAttachmentSizeBytes)
                    throw new InvalidOperationException($"Attachment size cannot exceed {MaxAttachmentSizeBytes / (1024 * 1024)}MB");
            }
        }

        // Create message
        var message = PrivateMessage.Create(
            conversationId,
            senderId,
            content ?? string.Empty,
            conversation.OrganizationId,
            type
        );

        // Set reply-to message if specified
        message.ReplyToMessageId = replyToMessageId;

        // Added to the context only; nothing is written until the SaveChangesAsync after the
        // notification loop.
        _dbContext.PrivateMessages.Add(message);

        // Update conversation last message
        conversation.UpdateLastMessage(senderId, content ?? string.Empty);

        // Update unread count for all other participants
        var otherParticipants = conversation.Participants
            .Where(p => p.UserId != senderId && !p.HasLeft)
            .ToList();

        // Every other active participant's unread counter is incremented whether muted or not;
        // only the notification depends on IsMuted.
        foreach (var otherParticipant in otherParticipants)
        {
            otherParticipant.IncrementUnread();
            
            // Send notification if not muted
            if (!otherParticipant.IsMuted)
            {
                // Notifications are awaited one at a time and are sent before SaveChangesAsync, so
                // recipients are notified before the message and counters are persisted.
                await SendMessageNotification(
                    conversation, 
                    otherParticipant.UserId, 
                    senderId, 
                    content ?? string.Empty);
            }
        }

        // One save persists the message, the conversation's last-message update and all unread
        // increments together.
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("User {SenderId} sent message {MessageId} in conversation {ConversationId}", 
            senderId, message.Id, conversationId);

        return message;
    }

    /// <summary>
    /// Any exception from deserialization is caught, so a malformed payload yields an empty list
    /// instead of an error.
    /// </summary>
    private List<AttachmentInfo> ParseAttachments(string content)
    {
        if (string.IsNullOrEmpty(content))
            return new List<AttachmentInfo>();

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<AttachmentInfo>>(content) ?? new List<AttachmentInfo>();
        }
        catch
        {
            return new List<AttachmentInfo>();
        }
    }

    private async Task SendMessageNotification(
        MessageConversation conversation,
        Guid recipientId,
        Guid senderId,
        string content)
    {
        try
        {
            // Truncate content for preview
            var preview = content.Length > 50 ? content.Substring(0, 50) + "..." : content;
            
            // Get sender info for notification
            var sender = await _dbContext.Users
                .FirstOrDefaultAsync(u => u.Id == senderId);
            // The sender is looked up once per recipient; an unknown sender id falls back to
            // "Someone".
            var senderName = sender?.UserName ?? "Someone";

            // Create notification content
            var title = conversation.IsGroup 
                ? $"New message in {conversation.Title}" 
                : $"New message from {senderName}";

            await _notificationService.SendUserNotificationAsync(
                recipientId,
                senderId,
                title,
                preview,
                NotificationType.Message,
                entityType: "MessageConversation",
                entityId: conversation.Id
            );

            _logger.LogDebug("Sent message notification to {RecipientId} in conversation {ConversationId}", 
                recipientId, conversation.Id);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed, so a failed notification never aborts the send
            // or edit that called it.
            _logger.LogError(ex, "Failed to send message notification to {RecipientId}", recipientId);
        }
    }

    /// <summary>
    /// Returns null if no message matches. Deleted messages are still returned, which lets the edit
    /// and delete methods inspect their flags.
    /// </summary>
    public async Task<PrivateMessage> GetMessageAsync(Guid messageId)
    {
        return await _dbContext.PrivateMessages
            .Include(m => m.Sender)
            .FirstOrDefaultAsync(m => m.Id == messageId);
    }

    public async Task<IEnumerable<PrivateMessage>> GetConversationMessagesAsync(
        Guid conversationId, 
        int page = 1, 
        int pageSize = 50)
    {
        // Newest first. Page 1 skips 0; page 3 with pageSize 50 skips 100 and returns messages 101
        // to 150 counting from the newest. Messages deleted by their sender are left out.
        return await _dbContext.PrivateMessages
            .Include(m => m.Sender)
            .Where(m => m.ConversationId == conversationId && !m.IsDeletedBySender)
            .OrderByDescending(m => m.SentAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();
    }

    /// <summary>
    /// Edit a message (only within 24 hours of sending).
    /// </summary>
    public async Task<PrivateMessage> EditMessageAsync(Guid messageId, Guid userId, string newContent)
    {
        // Validate content
        if (string.IsNullOrWhiteSpace(newContent))
            throw new ArgumentException("Message content is required", nameof(newContent));

        // The same length limit as sending applies.
        if (newContent.Length > MaxMessageLength)
            throw new ArgumentException($"Message cannot exceed {MaxMessageLength} characters", nameof(newContent));

        // Get message and verify ownership
        var message = await GetMessageAsync(messageId);
        // The checks run in order: existence, ownership, 24-hour window, system type, deleted
        // flag. A message sent 25 hours ago fails on the window check before its type is looked
        // at.
        if (message == null)
            throw new InvalidOperationException($"Message {messageId} not found");

        if (message.SenderId != userId)
            throw new UnauthorizedAccessException("You can only edit your own messages");

        // Check edit window (24 hours)
        if (message.SentAt < DateTime.UtcNow.AddHours(-24))
            throw new InvalidOperationException("Messages older than 24 hours cannot be edited");

        // Can't edit system messages
        if (message.MessageType == MessageType.System)
            throw new InvalidOperationException("System messages cannot be edited");

        // Can't edit deleted messages
        if (message.IsDeletedBySender)
            throw new InvalidOperationException("Cannot edit a deleted message");

        // The edit is applied to the tracked entity here but saved only after the notifications.
        message.Edit(newContent);

        // Get conversation participants to send notification
        var conversation = await _dbContext.MessageConversations
            .Include(c => c.Participants)
            .FirstOrDefaultAsync(c => c.Id == message.ConversationId);

        // If the conversation row is missing, the edit is still saved and no notifications are
        // sent.
        if (conversation != null)
        {
            // Send notification to other participants
            var otherParticipants = conversation.Participants
                .Where(p => p.UserId != userId && !p.HasLeft)
                .ToList();

            foreach (var participant in otherParticipants)
            {
                await SendEditNotification(conversation, participant.UserId, userId, messageId);
            }
        }

        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("User {UserId} edited message {MessageId}", userId, messageId);

        return message;
    }

    /// <summary>
    /// The notification body is a fixed text, and its entity is the edited message rather than the
    /// conversation.
    /// </summary>
    private async Task SendEditNotification(
        MessageConversation conversation,
        Guid recipientId,
        Guid editorId,
        Guid messageId)
    {
        try
        {
            // Get sender info
            var editor = await _dbContext.Users
                .FirstOrDefaultAsync(u => u.Id == editorId);
            var editorName = editor?.UserName ?? "Someone";

            var title = conversation.IsGroup 
                ? $"Message edited in {conversation.Title}" 
                : $"{editorName} edited a message";

            await _notificationService.SendUserNotificationAsync(
                recipientId,
                editorId,
                title,
                "A message was edited in your conversation",
                NotificationType.Message,
                entityType: "PrivateMessage",
                entityId: messageId
            );

            _logger.LogDebug("Sent edit notification for message {MessageId} to {RecipientId}", 
                messageId, recipientId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send edit notification for message {MessageId}", messageId);
        }
    }

    /// <summary>
    /// Delete a message (soft delete - only sender can delete).
    /// </summary>
    public async Task DeleteMessageAsync(Guid messageId, Guid userId)
    {
        var message = await GetMessageAsync(messageId);
        if (message == null)
            throw new InvalidOperationException($"Message {messageId} not found");

        // A non-sender may delete only in a group conversation where their participant row has
        // IsAdmin set; in direct chats, or when the conversation is not found, the request is
        // refused.
        if (message.SenderId != userId)
        {
            // Check if user is a group admin to allow moderation deletion
            var conversation = await _dbContext.MessageConversations
                .Include(c => c.Participants)
                .FirstOrDefaultAsync(c => c.Id == message.ConversationId);

            if (conversation != null && conversation.IsGroup)
            {
                var participant = conversation.Participants.FirstOrDefault(p => p.UserId == userId);
                if (participant == null || !participant.IsAdmin)
                    throw new UnauthorizedAccessException("You can only delete your own messages");
            }
            else
            {
                throw new UnauthorizedAccessException("You can only delete your own messages");
            }
        }

        // System messages cannot be deleted
        if (message.MessageType == MessageType.System)
            throw new InvalidOperationException("System messages cannot be deleted");

        // A soft delete: GetConversationMessagesAsync then hides the message, and EditMessageAsync
        // refuses to edit it. The system-message check runs after authorization, so a non-admin is
        // refused first.
        message.DeleteBySender();
        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("User {UserId} deleted message {MessageId}", userId, messageId);
    }

    public async Task MarkMessageAsReadAsync(Guid messageId, Guid userId)
    {
        var message = await GetMessageAsync(messageId);
        // Reading one's own message never marks it; a missing message is a no-op.
        if (message != null && message.SenderId != userId)
        {
            message.MarkAsRead();
            await _dbContext.SaveChangesAsync();
        }
    }

    public async Task MarkConversationAsReadAsync(Guid conversationId, Guid userId)
    {
        var participant = await _dbContext.ConversationParticipants
            .FirstOrDefaultAsync(p => p.ConversationId == conversationId && p.UserId == userId);

        if (participant != null)
        {
            // The newest message by SentAt is chosen, including messages deleted by their sender.
            var lastMessage = await _dbContext.PrivateMessages
                .Where(m => m.ConversationId == conversationId)
                .OrderByDescending(m => m.SentAt)
                .FirstOrDefaultAsync();

            // A conversation with no messages leaves the participant untouched.
            if (lastMessage != null)
            {
                participant.MarkAsRead(lastMessage.Id);
                await _dbContext.SaveChangesAsync();
            }
        }
    }

    #endregion

    #region Group Management

    public async Task<IEnumerable<ConversationParticipant>> GetParticipantsAsync(Guid conversationId)
    {
        // Only participants who have not left are returned, with their users loaded.
        return await _dbContext.ConversationParticipants
            .Include(p => p.User)
            .Where(p => p.ConversationId == conversationId && !p.HasLeft)
            .ToListAsync();
    }

    public async Task AddParticipantAsync(Guid conversationId, Guid userId, Guid addedByUserId)
    {
        // Creates and saves a new participant row for userId in one call.
        var participant = ConversationParticipant.Create(conversationId, userId);
        _dbContext.ConversationParticipants.Add(participant);
        await _dbContext.SaveChangesAsync();
    }

    public async Task RemoveParticipantAsync(Guid conversationId, Guid userId, Guid removedByUserId)
    {
        // Removing oneself needs no admin check; removing someone else needs the remover to be an
        // active admin of the conversation.
        if (removedByUserId != userId)
        {
            var remover = await _dbContext.ConversationParticipants
                .FirstOrDefaultAsync(p => p.ConversationId == conversationId && p.UserId == removedByUserId && !p.HasLeft);
            if (remover == null || !remover.IsAdmin)
                throw new UnauthorizedAccessException("Only group admins can remove other participants");
        }
        var participant = await _dbContext.ConversationParticipants
            .FirstOrDefaultAsync(p => p.ConversationId == conversationId && p.UserId == userId);

        if (participant != null)
        {
            // Uses the same Leave call as LeaveConversationAsync, so a removed user's row remains
            // with HasLeft set.
            participant.Leave();
            await _dbContext.SaveChangesAsync();
        }
    }

    public async Task PromoteToAdminAsync(Guid conversationId, Guid userId, Guid promotedByUserId)
    {
        var promoter = await _dbContext.ConversationParticipants
            .FirstOrDefaultAsync(p => p.ConversationId == conversationId && p.UserId == promotedByUserId && !p.HasLeft);
        // The promoter must be an active participant with IsAdmin set.
        if (promoter == null || !promoter.IsAdmin)
            throw new UnauthorizedAccessException("Only group admins can promote participants");
        var participant = await _dbContext.ConversationParticipants
            .FirstOrDefaultAsync(p => p.ConversationId == conversationId && p.UserId == userId);

        if (participant != null)
        {
            participant.IsAdmin = true;
            await _dbContext.SaveChangesAsync();
        }
    }

    public async Task DemoteFromAdminAsync(Guid conversationId, Guid userId, Guid demotedByUserId)
    {
        var participant = await _dbContext.ConversationParticipants
            .FirstOrDefaultAsync(p => p.ConversationId == conversationId && p.UserId == userId);

        if (participant != null)
        {
            // Clears IsAdmin on the target's row if it exists.
            participant.IsAdmin = false;
            await _dbContext.SaveChangesAsync();
        }
    }

    #endregion

    #region Statistics

    public async Task<int> GetUnreadCountAsync(Guid userId)
    {
        // Sums counters over conversations the user has not left; for example, 600 + 500 = 1100,
        // which is returned as 999.
        var count = await _dbContext.ConversationParticipants
            .Where(p => p.UserId == userId && !p.HasLeft && p.UnreadCount > 0)
            .SumAsync(p => p.UnreadCount);

        // Cap at 999
        return Math.Min(count, 999);
    }

    public async Task<IEnumerable<MessageConversation>> GetUnreadConversationsAsync(Guid userId)
    {
        // Any conversation where this user's participant row has a positive unread counter, newest
        // activity first, with participants loaded.
        return await _dbContext.MessageConversations
            .Include(c => c.Participants)
            .Where(c => c.Participants.Any(p => p.UserId == userId && p.UnreadCount > 0))
            .OrderByDescending(c => c.LastMessageAt)
            .ToListAsync();
    }

    #endregion

    #region Typing Indicators

    /// <summary>
    /// Update typing status for a user in a conversation.
    /// </summary>
    public async Task UpdateTypingStatusAsync(Guid conversationId, Guid userId, bool isTyping)
    {
        // Verify the user is a participant
        var participant = await _dbContext.ConversationParticipants
            .FirstOrDefaultAsync(p => p.ConversationId == conversationId && p.UserId == userId && !p.HasLeft);

        // A non-participant, or one who has left, gets UnauthorizedAccessException; otherwise the
        // change is only logged.
        if (participant == null)
        {
            throw new UnauthorizedAccessException("You are not a participant in this conversation");
        }

        // Log the typing status change
        _logger.LogDebug("User {UserId} typing status in conversation {ConversationId}: {IsTyping}",
            userId, conversationId, isTyping);

        await Task.CompletedTask;
    }

    #endregion

    /// <summary>
    /// Attachment information for message attachments.
    /// </summary>
    private class AttachmentInfo
    {
        /// <summary>
        /// Property names are matched against JSON keys by System.Text.Json in ParseAttachments;
        /// keys that do not match leave the defaults.
        /// </summary>
        public string FileName { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        /// <summary>
        /// Compared in bytes against MaxAttachmentSizeBytes; when Size is absent from the JSON it
        /// stays 0 and passes the check.
        /// </summary>
        public long Size { get; set; }
    }
}
