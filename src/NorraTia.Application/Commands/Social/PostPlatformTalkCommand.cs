/*
 * Posts a comment, called a platform talk, on a wire, either top-level or as a reply. HandleAsync
 * checks the content, the tenant, wire visibility through
 * GiveSignalCommandHandler.IsWireVisibleTo, whether comments are enabled, and the reply depth. It
 * then adds the talk and raises the wire's PlatformTalkCount in one save. The author's post
 * counter is bumped in a second save, and the user name and avatar are loaded to build the
 * returned PlatformTalkDto. Every failure, whether checked or thrown, is returned as a
 * PostPlatformTalkResult.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;

namespace NorraTia.Application.Commands.Social;

public class PostPlatformTalkCommand
{
    public Guid WireId { get; set; }
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
    public string Content { get; set; } = string.Empty;
    /// <summary>
    /// Null posts a top-level talk; a value makes the post a reply to that talk.
    /// </summary>
    public Guid? ParentId { get; set; }
}

public class PostPlatformTalkResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public PlatformTalkDto? PlatformTalk { get; set; }
}

public class PostPlatformTalkCommandHandler
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public PostPlatformTalkCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<PostPlatformTalkResult> HandleAsync(
        PostPlatformTalkCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Content is checked before any database access, so blank or whitespace-only text
            // fails even when there is no tenant.
            if (string.IsNullOrWhiteSpace(command.Content))
            {
                return new PostPlatformTalkResult
                {
                    Success = false,
                    ErrorMessage = "Platform talk content cannot be empty"
                };
            }

            // Require a resolved tenant and assert the command's
            // OrganizationId matches it.
            var tenantId = _tenantService.CurrentTenantId;
            // This is the same tenant guard as in GiveSignalCommandHandler: null or Guid.Empty
            // means there is no context, and a differing OrganizationId is rejected.
            if (tenantId == null || tenantId == Guid.Empty)
            {
                return new PostPlatformTalkResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }
            if (command.OrganizationId != tenantId.Value)
            {
                return new PostPlatformTalkResult
                {
                    Success = false,
                    ErrorMessage = "Organization mismatch"
                };
            }

            // Check if wire exists (no tenant filter — a Public wire must be talkable cross-tenant).
            var wire = await _context.Wires
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(w => w.Id == command.WireId && w.DeletedAt == null,
                    cancellationToken);

            // For a private wire, hide its existence from other tenants (not-found).
            if (wire == null || !GiveSignalCommandHandler.IsWireVisibleTo(wire, command.OrganizationId))
            {
                return new PostPlatformTalkResult
                {
                    Success = false,
                    ErrorMessage = "Wire not found"
                };
            }

            // This runs after the visibility check, so a hidden wire never reveals whether its
            // comments are enabled.
            if (!wire.CommentsEnabled)
            {
                return new PostPlatformTalkResult
                {
                    Success = false,
                    ErrorMessage = "Comments are disabled on this wire"
                };
            }

            // If replying to a comment, check if parent comment exists
            if (command.ParentId.HasValue)
            {
                // The parent is looked up without query filters, like the cross-tenant wire
                // lookup, and a soft-deleted parent counts as missing.
                var parentTalk = await _context.PlatformTalks
                    .IgnoreQueryFilters()
                    .FirstOrDefaultAsync(p => p.Id == command.ParentId.Value && p.DeletedAt == null,
                        cancellationToken);

                if (parentTalk == null)
                {
                    return new PostPlatformTalkResult
                    {
                        Success = false,
                        ErrorMessage = "Parent platform talk not found"
                    };
                }

                // Check if parent is already a reply (prevent infinite nesting)
                if (parentTalk.ParentId.HasValue)
                {
                    // Example: talk A has no ParentId, so a reply B to A passes; a reply to B
                    // finds B.ParentId set and is rejected, which keeps threads at two levels.
                    return new PostPlatformTalkResult
                    {
                        Success = false,
                        ErrorMessage = "Cannot reply to a reply. Maximum 2 levels of threading allowed."
                    };
                }
            }

            // Create platform talk post
            var platformTalk = PlatformTalk.Create(
                command.WireId,
                command.UserId,
                command.OrganizationId,
                command.Content,
                command.ParentId);

            await _context.PlatformTalks.AddAsync(platformTalk, cancellationToken);

            // Update wire platform talk count
            wire.PlatformTalkCount++;

            // The talk and the incremented PlatformTalkCount are saved together here; the progress
            // update below has its own save.
            await _context.SaveChangesAsync(cancellationToken);

            var operatorProgress = await _context.TelegraphOperatorProgress
                .FirstOrDefaultAsync(p => p.UserId == command.UserId, cancellationToken);

            // When there is no progress row, the counter is not changed and no extra save runs.
            if (operatorProgress != null)
            {
                operatorProgress.TotalPlatformTalkPosts++;
                await _context.SaveChangesAsync(cancellationToken);
            }

            // User and profile are read only to fill the DTO. A missing user gives the name
            // "Unknown", and a missing or soft-deleted profile gives a null avatar URL.
            var user = await _context.Users
                .FirstOrDefaultAsync(u => u.Id == command.UserId, cancellationToken);

            var profile = await _context.UserProfiles
                .FirstOrDefaultAsync(up => up.UserId == command.UserId && up.DeletedAt == null, cancellationToken);

            // Fields are copied from the entity after it was saved, so the DTO reflects what was
            // just persisted.
            var platformTalkDto = new PlatformTalkDto
            {
                Id = platformTalk.Id,
                WireId = platformTalk.WireId,
                UserId = platformTalk.UserId,
                UserName = user?.UserName ?? "Unknown",
                UserAvatarUrl = profile?.AvatarUrl,
                Content = platformTalk.Content,
                ParentId = platformTalk.ParentId,
                SignalCount = platformTalk.SignalCount,
                IsModerated = platformTalk.IsModerated,
                IsApproved = platformTalk.IsApproved,
                IsSpam = platformTalk.IsSpam,
                PostedAt = platformTalk.PostedAt,
                EditedAt = platformTalk.EditedAt,
                PublicId = platformTalk.PublicId
            };

            return new PostPlatformTalkResult
            {
                Success = true,
                PlatformTalk = platformTalkDto
            };
        }
        catch (Exception ex)
        {
            // Exceptions become a failed result with the exception message, including exceptions
            // raised after the talk was already saved.
            return new PostPlatformTalkResult
            {
                Success = false,
                ErrorMessage = $"Failed to post platform talk: {ex.Message}"
            };
        }
    }
}
