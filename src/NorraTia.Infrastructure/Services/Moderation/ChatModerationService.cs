/*
 * Screens chat messages and keeps a per-organization log of them in the database.
 * AnalyzeMessageAsync runs local word, personal-data and spam checks, then asks the content safety
 * service for a toxicity score, building its immutable result through successive record copies.
 * LogMessageAsync stores a ChatLog and copies a passed-in result onto it; nothing here links the
 * two calls, so callers must hand the analysis over themselves. The flag, delete and history
 * methods load or query logs only within the current user's organization id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Moderation;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Moderation;

public class ChatModerationService : IChatModerationService
{
    /// <summary>
    /// One context serves both writes and reads; every query below adds its own OrganizationId
    /// filter rather than relying on anything global.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    private readonly ICurrentUserService _currentUserService;
    private readonly AzureContentSafetyService _contentSafetyService;
    private readonly ILogger<ChatModerationService> _logger;
    
    // Basic profanity list
    private static readonly HashSet<string> BasicProfanityList = new(StringComparer.OrdinalIgnoreCase)
    {
        "badword1", "badword2"
    };
    
    public ChatModerationService(
        TenantDbContext dbContext,
        ICurrentUserService currentUserService,
        AzureContentSafetyService contentSafetyService,
        ILogger<ChatModerationService> logger)
    {
        _dbContext = dbContext;
        _currentUserService = currentUserService;
        _contentSafetyService = contentSafetyService;
        _logger = logger;
    }
    
    public async Task<ChatModerationResult> AnalyzeMessageAsync(
        string messageContent,
        Guid senderId,
        string channelType,
        CancellationToken cancellationToken = default)
    {
        var result = new ChatModerationResult
        {
            ShouldBlock = false,
            ShouldFilter = false,
            ToxicityScore = 0,
            SpamScore = 0
        };
        
        // Blank input returns the all-clear defaults with no violation list set and never reaches
        // the safety service.
        if (string.IsNullOrWhiteSpace(messageContent))
        {
            return result;
        }
        
        var filteredWords = new List<string>();
        var violations = new List<string>();
        
        // Check for profanity
        foreach (var word in messageContent.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Trim strips only these four marks from the ends, so a listed word followed by "!"
            // matches but one wrapped in brackets or quotes does not; the set ignores case. The
            // untrimmed token is what gets recorded.
            if (BasicProfanityList.Contains(word.Trim('!', '.', ',', '?')))
            {
                filteredWords.Add(word);
            }
        }
        
        if (filteredWords.Any())
        {
            // Each with-expression copies the current result, so flags set by earlier checks
            // survive later ones.
            result = result with 
            { 
                ContainsProfanity = true,
                ShouldFilter = true,
                FilteredWords = filteredWords
            };
            violations.Add("Profanity");
        }
        
        // Check for personal information
        if (ContainsPersonalInfo(messageContent))
        {
            result = result with { HasPersonalInfo = true, ShouldFilter = true };
            violations.Add("PersonalInfo");
        }

        // Check for spam (basic implementation)
        if (IsSpamMessage(messageContent))
        {
            // Spam gets a fixed 0.8 score and blocks outright, unlike profanity and personal data,
            // which only mark the message for filtering.
            result = result with { SpamScore = 0.8m, ShouldBlock = true, BlockReason = "Message detected as spam" };
            violations.Add("Spam");
        }

        // Run content safety analysis via Azure
        try
        {
            // The call sits in the try so a failing safety service leaves the local verdict
            // intact; a cancelled token also lands in the catch and is only logged.
            var safetyScore = await _contentSafetyService.AnalyzeTextAsync(messageContent, cancellationToken);
            if (safetyScore.HasValue)
            {
                result = result with { ToxicityScore = safetyScore.Value };
                // The threshold is inclusive: 0.7 blocks, 0.69 is only recorded. A block here
                // replaces any spam BlockReason set above.
                if (safetyScore.Value >= 0.7m)
                {
                    result = result with { ShouldBlock = true, BlockReason = "Content violates community guidelines" };
                    violations.Add("ContentSafety");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Content safety analysis failed for message");
        }
        
        // Categories appear in check order: Profanity, PersonalInfo, Spam, ContentSafety.
        return result with { ViolationCategories = violations };
    }
    
    public async Task<ChatLog> LogMessageAsync(
        Guid senderId,
        string channelType,
        Guid? channelId,
        string messageContent,
        ChatModerationResult? moderationResult = null,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;
        
        // Without an organization the method throws before creating or saving anything.
        if (organizationId == Guid.Empty)
        {
            throw new InvalidOperationException("Organization context required");
        }
        
        var chatLog = ChatLog.Create(
            organizationId,
            senderId,
            channelType,
            messageContent,
            channelId: channelId);
        
        // Apply moderation results
        if (moderationResult != null)
        {
            chatLog.SetModerationScores(
                moderationResult.ContainsProfanity,
                moderationResult.ToxicityScore,
                moderationResult.SpamScore,
                moderationResult.HasPersonalInfo);
            
            // Filtered text is stored only when the result carries FilteredContent; a ShouldFilter
            // flag alone is not enough.
            if (moderationResult.ShouldFilter && moderationResult.FilteredContent != null)
            {
                chatLog.SetFilteredContent(
                    messageContent,
                    moderationResult.FilteredContent,
                    moderationResult.FilteredWords);
            }
            
            // Blocked messages are still saved, just marked "Blocked" with the block reason, so
            // moderators can review them.
            if (moderationResult.ShouldBlock)
            {
                chatLog.MarkModerated("Blocked", moderationResult.BlockReason);
            }
        }
        
        _dbContext.ChatLogs.Add(chatLog);
        await _dbContext.SaveChangesAsync(cancellationToken);
        
        return chatLog;
    }
    
    public async Task FlagMessageAsync(
        Guid messageId,
        Guid reporterId,
        string reason,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;
        
        // Matching on both id and organization means an id from another organization gets the same
        // "Message not found" as a missing one.
        var chatLog = await _dbContext.ChatLogs
            .FirstOrDefaultAsync(
                c => c.Id == messageId && c.OrganizationId == organizationId,
                cancellationToken);
        
        if (chatLog == null)
        {
            throw new InvalidOperationException("Message not found");
        }
        
        // reporterId and reason are not stored on the entity; they reach only the log line below.
        chatLog.RecordReport();
        
        await _dbContext.SaveChangesAsync(cancellationToken);
        
        _logger.LogInformation(
            "Message {MessageId} flagged by {ReporterId}: {Reason}",
            messageId, reporterId, reason);
    }
    
    public async Task DeleteMessageAsync(
        Guid messageId,
        Guid deletedBy,
        string reason,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;
        
        var chatLog = await _dbContext.ChatLogs
            .FirstOrDefaultAsync(
                c => c.Id == messageId && c.OrganizationId == organizationId,
                cancellationToken);
        
        if (chatLog == null)
        {
            throw new InvalidOperationException("Message not found");
        }
        
        // The row is marked, not removed, so it stays in the table; GetFlaggedMessagesAsync hides
        // it through DeletedAt.
        chatLog.MarkAsDeleted(deletedBy, reason);
        
        await _dbContext.SaveChangesAsync(cancellationToken);
        
        _logger.LogInformation(
            "Message {MessageId} deleted by {DeletedBy}: {Reason}",
            messageId, deletedBy, reason);
    }
    
    public async Task<List<ChatLog>> GetFlaggedMessagesAsync(
        int skip = 0,
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;
        
        // Returns reported, undeleted messages, most recently first-reported first; skip 50 with
        // take 50 gives the second page.
        return await _dbContext.ChatLogs
            .Where(c => c.OrganizationId == organizationId && c.HasActiveReport && c.DeletedAt == null)
            .OrderByDescending(c => c.FirstReportedAt)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);
    }
    
    public async Task<List<ChatLog>> GetChannelHistoryAsync(
        Guid channelId,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;
        
        var query = _dbContext.ChatLogs
            .Where(c => c.OrganizationId == organizationId && c.ChannelId == channelId);
        
        // Both bounds are inclusive and either may be left open; this history has no DeletedAt
        // filter, so deleted messages are included.
        if (fromDate.HasValue)
        {
            query = query.Where(c => c.SentAt >= fromDate.Value);
        }
        
        if (toDate.HasValue)
        {
            query = query.Where(c => c.SentAt <= toDate.Value);
        }
        
        // Ordering newest first before Take means the most recent limit entries come back, not the
        // oldest.
        return await query
            .OrderByDescending(c => c.SentAt)
            .Take(limit)
            .ToListAsync(cancellationToken);
    }
    
    /// <summary>
    /// Same shape as GetChannelHistoryAsync but filtered by sender across all channels.
    /// </summary>
    public async Task<List<ChatLog>> GetUserChatHistoryAsync(
        Guid userId,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;
        
        var query = _dbContext.ChatLogs
            .Where(c => c.OrganizationId == organizationId && c.SenderId == userId);
        
        if (fromDate.HasValue)
        {
            query = query.Where(c => c.SentAt >= fromDate.Value);
        }
        
        if (toDate.HasValue)
        {
            query = query.Where(c => c.SentAt <= toDate.Value);
        }
        
        return await query
            .OrderByDescending(c => c.SentAt)
            .Take(limit)
            .ToListAsync(cancellationToken);
    }
    
    #region Helper Methods
    
    /// <summary>
    /// Either pattern matching anywhere in the text flags the message; no match is removed or
    /// masked here.
    /// </summary>
    private static bool ContainsPersonalInfo(string content)
    {
        // Check for email patterns
        var emailPattern = @"[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}";
        if (System.Text.RegularExpressions.Regex.IsMatch(content, emailPattern))
        {
            return true;
        }
        
        // Check for phone patterns
        var phonePattern = @"\b\d{3}[-.]?\d{3}[-.]?\d{4}\b";
        if (System.Text.RegularExpressions.Regex.IsMatch(content, phonePattern))
        {
            return true;
        }
        
        return false;
    }
    
    private static bool IsSpamMessage(string content)
    {
        // Basic spam detection
        if (content.Length > 500)
        {
            return true;
        }
        
        // Check for repeated words
        var words = content.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 3)
        {
            var uniqueWords = words.Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // Only applies above three words. Ten words with two distinct gives 0.2 and is spam;
            // three distinct gives 0.3 and passes.
            if ((double)uniqueWords / words.Length < 0.3)
            {
                return true; // Too many repeated words
            }
        }
        
        // Check for excessive capitalization
        if (content.Count(char.IsUpper) > content.Length * 0.7 && content.Length > 20)
        {
            return true;
        }
        
        return false;
    }
    
    #endregion
}
