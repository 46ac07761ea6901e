/*
 * Moves an existing draft or already scheduled post of the current tenant to a new publish time in
 * the future. The handler looks up the post by id, limited to the tenant and to non-deleted rows,
 * then checks its status and that the time is after the current UTC time. It then calls Schedule
 * and saves. Every failure, including a thrown exception, comes back as a result with Success
 * false and a message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Dpp.SocialPost;

public class ScheduleDppPostCommand : NorraTia.SharedKernel.ICommand<ScheduleDppPostResult>
{
    public Guid OrganizationId { get; set; }
    public Guid PostId { get; set; }
    public DateTime ScheduledAt { get; set; }
}

public class ScheduleDppPostResult
{
    public bool Success { get; set; }
    public Guid PostId { get; set; }
    public DateTime ScheduledAt { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ScheduleDppPostCommandHandler : NorraTia.SharedKernel.ICommandHandler<ScheduleDppPostCommand, ScheduleDppPostResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ScheduleDppPostCommandHandler> _logger;

    public ScheduleDppPostCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ScheduleDppPostCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<ScheduleDppPostResult> HandleAsync(ScheduleDppPostCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new ScheduleDppPostResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Filtering on the tenant as well as the id means a post of another organization is
            // reported as not found.
            var post = await _context.DppSocialPosts
                .FirstOrDefaultAsync(p => p.Id == command.PostId && p.OrganizationId == tenantId.Value && p.DeletedAt == null, cancellationToken);

            if (post == null)
            {
                return new ScheduleDppPostResult { Success = false, ErrorMessage = "Post not found" };
            }

            // Only Draft and Scheduled pass, so a scheduled post can be rescheduled; any other
            // status is named in the error text.
            if (post.Status != DppPostStatus.Draft && post.Status != DppPostStatus.Scheduled)
            {
                return new ScheduleDppPostResult { Success = false, ErrorMessage = $"Cannot schedule post with status {post.Status}" };
            }

            // Compared with DateTime.UtcNow, so ScheduledAt is treated as UTC, and a time equal to
            // now is rejected as well.
            if (command.ScheduledAt <= DateTime.UtcNow)
            {
                return new ScheduleDppPostResult { Success = false, ErrorMessage = "Schedule time must be in the future" };
            }

            post.Schedule(command.ScheduledAt);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Scheduled DPP post {PostId} for {ScheduledAt}", post.Id, command.ScheduledAt);

            // Echoes the requested time from the command rather than reading it back from the
            // post.
            return new ScheduleDppPostResult { Success = true, PostId = post.Id, ScheduledAt = command.ScheduledAt };
        }
        catch (Exception ex)
        {
            // Logs the command's PostId because the post may not have been loaded when the
            // exception was thrown.
            _logger.LogError(ex, "Error scheduling DPP post {PostId}", command.PostId);
            return new ScheduleDppPostResult { Success = false, ErrorMessage = "An error occurred while scheduling the post" };
        }
    }
}
