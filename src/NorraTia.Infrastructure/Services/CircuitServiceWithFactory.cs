/*
 * Manages circuits and their chat messages through Entity Framework Core, with every method
 * creating its own TenantDbContext from the factory and disposing it before returning. Because of
 * this, no tracked state is shared between calls. Read methods query with AsNoTracking. Update,
 * archive, unarchive and delete load the entity with tracking, change it and save, and do nothing
 * when the id matches no circuit. Trending topics are counted from hashtags in recent chat
 * messages and wires, and any failure there is logged and yields an empty list.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Social;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

public class CircuitServiceWithFactory : ICircuitService
{
    /// <summary>
    /// A fresh context per call keeps overlapping calls from sharing one DbContext, which is not
    /// thread-safe.
    /// </summary>
    private readonly IDbContextFactory<TenantDbContext> _contextFactory;
    /// <summary>
    /// Used only by the catch block in GetTrendingTopicsAsync.
    /// </summary>
    private readonly Microsoft.Extensions.Logging.ILogger<CircuitServiceWithFactory> _logger;

    public CircuitServiceWithFactory(IDbContextFactory<TenantDbContext> contextFactory, Microsoft.Extensions.Logging.ILogger<CircuitServiceWithFactory> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    public async Task<ChatCircuit> CreateCircuitAsync(Guid organizationId, string name, string? topic = null, string type = "Public")
    {
        // The context is disposed on return, so the returned circuit is no longer tracked by any
        // context.
        await using var context = await _contextFactory.CreateDbContextAsync();
        var circuit = ChatCircuit.Create(organizationId, name, topic, type);
        context.ChatCircuits.Add(circuit);
        await context.SaveChangesAsync();
        return circuit;
    }

    public async Task<ChatCircuit?> GetCircuitAsync(Guid circuitId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Returns null when no circuit has this id.
        return await context.ChatCircuits.AsNoTracking().FirstOrDefaultAsync(c => c.Id == circuitId);
    }

    public async Task<List<ChatCircuit>> GetOrganizationCircuitsAsync(Guid organizationId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Archived circuits are left out, and the rest are sorted by Name.
        return await context.ChatCircuits
            .AsNoTracking()
            .Where(c => c.OrganizationId == organizationId && !c.IsArchived)
            .OrderBy(c => c.Name)
            .ToListAsync();
    }

    public async Task UpdateCircuitAsync(Guid circuitId, string name, string? topic)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Loaded with tracking so that the change made by Update is detected by SaveChangesAsync;
        // an unknown id returns without error.
        var circuit = await context.ChatCircuits.FirstOrDefaultAsync(c => c.Id == circuitId);
        if (circuit != null)
        {
            circuit.Update(name, topic);
            await context.SaveChangesAsync();
        }
    }

    public async Task ArchiveCircuitAsync(Guid circuitId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var circuit = await context.ChatCircuits.FirstOrDefaultAsync(c => c.Id == circuitId);
        if (circuit != null)
        {
            // Same pattern as UpdateCircuitAsync: tracked load, domain method, save.
            circuit.Archive();
            await context.SaveChangesAsync();
        }
    }

    public async Task UnarchiveCircuitAsync(Guid circuitId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var circuit = await context.ChatCircuits.FirstOrDefaultAsync(c => c.Id == circuitId);
        if (circuit != null)
        {
            circuit.Unarchive();
            await context.SaveChangesAsync();
        }
    }

    public async Task DeleteCircuitAsync(Guid circuitId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var circuit = await context.ChatCircuits.FirstOrDefaultAsync(c => c.Id == circuitId);
        if (circuit != null)
        {
            // Unlike ArchiveCircuitAsync, this removes the entity from the set instead of flagging
            // it.
            context.ChatCircuits.Remove(circuit);
            await context.SaveChangesAsync();
        }
    }

    public async Task<List<ChatMessage>> GetCircuitMessagesAsync(Guid circuitId, int take = 50)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // The descending sort plus Take selects the newest messages, and the second sort puts them
        // oldest first; with 120 messages and take 50, messages 71 to 120 come back in time order.
        return await context.ChatMessages
            .AsNoTracking()
            .Where(m => m.CircuitId == circuitId)
            .OrderByDescending(m => m.CreatedAt)
            .Take(take)
            .OrderBy(m => m.CreatedAt)
            .ToListAsync();
    }

    public async Task<ChatMessage> SendMessageAsync(Guid organizationId, Guid userId, Guid circuitId, string message)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var chatMessage = ChatMessage.Create(organizationId, userId, message, null, circuitId);
        context.ChatMessages.Add(chatMessage);
        await context.SaveChangesAsync();
        return chatMessage;
    }

    public async Task<List<ChatMessageDto>> GetCircuitMessagesWithUserInfoAsync(Guid circuitId, Guid currentUserId, int take = 50)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Newest `take` messages, still in descending order here and reordered when the DTOs are
        // built.
        var messages = await context.ChatMessages
            .AsNoTracking()
            .Where(m => m.CircuitId == circuitId)
            .OrderByDescending(m => m.CreatedAt)
            .Take(take)
            .ToListAsync();

        // Distinct ids let a single query fetch every author, whatever the number of messages.
        var userIds = messages.Select(m => m.UserId).Distinct().ToList();

        // Contains over the id list becomes one IN query, and only the four fields needed for the
        // DTO are read.
        var users = await context.Users
            .AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .Select(u => new 
            { 
                u.Id, 
                u.UserName, 
                u.DisplayName,
                u.ProfileImageUrl
            })
            .ToDictionaryAsync(u => u.Id);

        return messages.OrderBy(m => m.CreatedAt).Select(m =>
        {
            // An author missing from the dictionary leaves user null, so the fallbacks below
            // apply: UserName becomes "Unknown" and DisplayName becomes the user name or "Unknown
            // User".
            users.TryGetValue(m.UserId, out var user);
            return new ChatMessageDto
            {
                Id = m.Id,
                OrganizationId = m.OrganizationId,
                UserId = m.UserId,
                UserName = user?.UserName ?? "Unknown",
                DisplayName = user?.DisplayName ?? user?.UserName ?? "Unknown User",
                AvatarUrl = user?.ProfileImageUrl,
                CircuitId = m.CircuitId,
                Message = m.Message,
                ReplyToMessageId = m.ReplyToMessageId,
                IsEdited = m.IsEdited,
                EditedAt = m.EditedAt,
                CreatedAt = m.CreatedAt,
                IsOwnMessage = m.UserId == currentUserId
            };
        }).ToList();
    }

    public async Task<List<string>> GetTrendingTopicsAsync(Guid organizationId, int take = 5)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Newest 200 non-deleted messages from any circuit in the organization, text only.
            var recentMessages = await context.ChatMessages
                .AsNoTracking()
                .Where(m => m.OrganizationId == organizationId && m.DeletedAt == null)
                .OrderByDescending(m => m.CreatedAt)
                .Select(m => m.Message)
                .Take(200)
                .ToListAsync();
                
            // Only wires whose content contains '#' are read, up to the newest 100, so at most 300
            // texts are scanned in all.
            var recentWires = await context.Wires
                .AsNoTracking()
                .Where(w => w.OrganizationId == organizationId && w.DeletedAt == null && w.Content.Contains("#"))
                .OrderByDescending(w => w.CreatedAt)
                .Select(w => w.Content)
                .Take(100)
                .ToListAsync();

            var allContent = recentMessages.Concat(recentWires);

            // Extract hashtags using Regex
            var hashtagRegex = new System.Text.RegularExpressions.Regex(@"#\w+", System.Text.RegularExpressions.RegexOptions.Compiled);
            
            // Each #\w+ match is lowercased and counted. For "#Go #go" and "#rust" with take 1,
            // "#go" has 2 and "#rust" 1, so ["#go"] is returned. The sort is stable, so ties keep
            // first-seen order: messages before wires, newest first.
            return allContent
                .SelectMany(content => hashtagRegex.Matches(content).Select(m => m.Value.ToLower())) // Case insensitive normalization
                .GroupBy(h => h)
                .OrderByDescending(g => g.Count())
                .Take(take)
                .Select(g => g.Key)
                .ToList();
        }
        catch (Exception ex)
        {
            // Callers receive an empty list on any error, the same result as when no hashtags are
            // found.
            _logger.LogError(ex, "Failed to get trending topics for organization {OrganizationId}", organizationId);
            return new List<string>();
        }
    }
}
