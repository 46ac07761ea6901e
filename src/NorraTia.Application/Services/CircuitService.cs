/*
 * Manages chat circuits for an organization, along with their messages and the hashtags trending
 * across the organization's chat and wires, all through the injected database context. Lookups,
 * listings and message windows are read-only queries. Each change is saved as soon as it is made,
 * so nothing is batched across calls. Update, archive, unarchive and delete first load the circuit
 * by id and do nothing if it is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;

namespace NorraTia.Application.Services;

public class CircuitService : ICircuitService
{
    /// <summary>
    /// Every method reads through this context, and each write calls SaveChangesAsync before
    /// returning.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CircuitService> _logger;

    public CircuitService(IApplicationDbContext context, ILogger<CircuitService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// The entity comes from the domain factory with "Public" as the default type, and it is saved
    /// before being returned.
    /// </summary>
    public async Task<ChatCircuit> CreateCircuitAsync(Guid organizationId, string name, string? topic = null, string type = "Public")
    {
        var circuit = ChatCircuit.Create(organizationId, name, topic, type);
        _context.ChatCircuits.Add(circuit);
        await _context.SaveChangesAsync();
        return circuit;
    }

    public async Task<ChatCircuit?> GetCircuitAsync(Guid circuitId)
    {
        return await _context.ChatCircuits.FirstOrDefaultAsync(c => c.Id == circuitId);
    }

    public async Task<List<ChatCircuit>> GetOrganizationCircuitsAsync(Guid organizationId)
    {
        // Archived circuits are left out and the rest are sorted by name, so unarchiving makes a
        // circuit reappear here.
        return await _context.ChatCircuits
            .Where(c => c.OrganizationId == organizationId && !c.IsArchived)
            .OrderBy(c => c.Name)
            .ToListAsync();
    }

    public async Task UpdateCircuitAsync(Guid circuitId, string name, string? topic)
    {
        // A missing id is a silent no-op, so callers cannot tell it apart from a successful
        // update; archive, unarchive and delete behave the same way.
        var circuit = await _context.ChatCircuits.FirstOrDefaultAsync(c => c.Id == circuitId);
        if (circuit != null)
        {
            circuit.Update(name, topic);
            await _context.SaveChangesAsync();
        }
    }

    public async Task ArchiveCircuitAsync(Guid circuitId)
    {
        var circuit = await _context.ChatCircuits.FirstOrDefaultAsync(c => c.Id == circuitId);
        if (circuit != null)
        {
            circuit.Archive();
            await _context.SaveChangesAsync();
        }
    }

    public async Task UnarchiveCircuitAsync(Guid circuitId)
    {
        var circuit = await _context.ChatCircuits.FirstOrDefaultAsync(c => c.Id == circuitId);
        if (circuit != null)
        {
            circuit.Unarchive();
            await _context.SaveChangesAsync();
        }
    }

    public async Task DeleteCircuitAsync(Guid circuitId)
    {
        var circuit = await _context.ChatCircuits.FirstOrDefaultAsync(c => c.Id == circuitId);
        if (circuit != null)
        {
            _context.ChatCircuits.Remove(circuit);
            await _context.SaveChangesAsync();
        }
    }

    public async Task<List<ChatMessage>> GetCircuitMessagesAsync(Guid circuitId, int take = 50)
    {
        // The newest take messages are chosen first and then put back in oldest-first order. For
        // example, with 120 messages and take 50, messages 71 to 120 come back in chronological
        // order.
        return await _context.ChatMessages
            .Where(m => m.CircuitId == circuitId)
            .OrderByDescending(m => m.CreatedAt)
            .Take(take)
            .OrderBy(m => m.CreatedAt)
            .ToListAsync();
    }

    public async Task<ChatMessage> SendMessageAsync(Guid organizationId, Guid userId, Guid circuitId, string message)
    {
        var chatMessage = ChatMessage.Create(organizationId, userId, message, circuitId: circuitId);

        _context.ChatMessages.Add(chatMessage);
        await _context.SaveChangesAsync();
        return chatMessage;
    }

    public async Task<List<ChatMessageDto>> GetCircuitMessagesWithUserInfoAsync(Guid circuitId, Guid currentUserId, int take = 50)
    {
        // This uses the same newest-first window as above, but it is materialized first so that
        // authors can be looked up in one extra query and the list re-sorted oldest-first in
        // memory.
        var messages = await _context.ChatMessages
            .Where(m => m.CircuitId == circuitId)
            .OrderByDescending(m => m.CreatedAt)
            .Take(take)
            .ToListAsync();

        // Get distinct user IDs from messages
        var userIds = messages.Select(m => m.UserId).Distinct().ToList();

        // Fetch user info for these messages
        var users = await _context.Users
            .Where(u => userIds.Contains(u.Id))
            .Select(u => new { u.Id, u.UserName, u.DisplayName, u.ProfileImageUrl })
            .ToDictionaryAsync(u => u.Id);

        // Build DTOs with user info
        return messages.OrderBy(m => m.CreatedAt).Select(m =>
        {
            // When the author is not found, userInfo stays null and the fallbacks apply: UserName
            // becomes "Unknown", and DisplayName tries the display name, then the user name, then
            // "Unknown User".
            users.TryGetValue(m.UserId, out var userInfo);
            return new ChatMessageDto
            {
                Id = m.Id,
                OrganizationId = m.OrganizationId,
                UserId = m.UserId,
                UserName = userInfo?.UserName ?? "Unknown",
                DisplayName = userInfo?.DisplayName ?? userInfo?.UserName ?? "Unknown User",
                AvatarUrl = userInfo?.ProfileImageUrl,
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
            // Covers the 200 newest non-deleted messages across every circuit in the organization,
            // not just a single circuit.
            var recentMessages = await _context.ChatMessages
                .Where(m => m.OrganizationId == organizationId && m.DeletedAt == null)
                .OrderByDescending(m => m.CreatedAt)
                .Take(200)
                .Select(m => m.Message)
                .ToListAsync();

            // Only wires containing '#' are fetched, which filters in the database before the
            // regex runs.
            var wireContents = await _context.Wires
                .Where(w => w.OrganizationId == organizationId && w.DeletedAt == null && w.Content.Contains("#"))
                .OrderByDescending(w => w.CreatedAt)
                .Take(100)
                .Select(w => w.Content)
                .ToListAsync();

            var allContent = recentMessages.Concat(wireContents);

            // Extract hashtags
            var hashtagRegex = new Regex(@"#\w+", RegexOptions.Compiled);
            // Tags are lowercased, so "#Launch" and "#launch" count as one tag with two hits. The
            // stable ordering keeps tied tags in the order they were first seen, with chat
            // messages ahead of wires.
            return allContent
                .SelectMany(content => hashtagRegex.Matches(content).Select(m => m.Value.ToLower()))
                .GroupBy(h => h)
                .OrderByDescending(g => g.Count())
                .Take(take)
                .Select(g => g.Key)
                .ToList();
        }
        catch (Exception ex)
        {
            // Any failure is logged and returns an empty list, so callers cannot tell an error
            // apart from having no hashtags.
            _logger.LogError(ex, "Failed to get trending topics for organization {OrganizationId}", organizationId);
            return new List<string>();
        }
    }
}
