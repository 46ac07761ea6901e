/*
 * Creates a social post for the current tenant and links it to each requested platform. It first
 * checks the tenant and the platform list, then builds the post with a default title, optional
 * metadata, an optional link and a schedule if the time is in the future, and saves it. It then
 * finds or creates a platform connection for each platform and adds a post-platform row that
 * references the post and the connection. These rows are saved together at the end. Any exception
 * is logged and turned into a generic failed result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Dpp.SocialPost;

/// <summary>
/// Handles creation of a new DPP social post
/// </summary>
public class CreateDppSocialPostCommandHandler : NorraTia.SharedKernel.ICommandHandler<CreateDppSocialPostCommand, CreateDppSocialPostResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateDppSocialPostCommandHandler> _logger;

    public CreateDppSocialPostCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateDppSocialPostCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<CreateDppSocialPostResult> HandleAsync(CreateDppSocialPostCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new CreateDppSocialPostResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Rejects an empty platform list before anything is written, so no post is stored
            // without target platforms.
            if (command.Platforms.Count == 0)
            {
                return new CreateDppSocialPostResult
                {
                    Success = false,
                    ErrorMessage = "At least one platform must be selected"
                };
            }

            _logger.LogInformation("Creating DPP social post for organization {OrganizationId}", tenantId.Value);

            // Create the post (title defaults if not provided)
            var title = !string.IsNullOrWhiteSpace(command.Title)
                ? command.Title
                : $"Post {DateTime.UtcNow:yyyy-MM-dd HH:mm}";

            // The title is the caller's own when non-blank; a null or whitespace title becomes
            // "Post " plus the current UTC time formatted yyyy-MM-dd HH:mm.
            var post = DppSocialPost.Create(tenantId.Value, title, command.Content, command.PostType);

            // Set metadata
            if (!string.IsNullOrWhiteSpace(command.Hashtags) ||
                !string.IsNullOrWhiteSpace(command.Mentions) ||
                !string.IsNullOrWhiteSpace(command.Location) ||
                !string.IsNullOrWhiteSpace(command.MediaAltText))
            {
                // Called when at least one of the four fields is non-blank; the others are passed
                // through unchanged, possibly null or empty.
                post.SetMetadata(command.Hashtags, command.Mentions, command.Location, command.MediaAltText);
            }

            // Set link
            if (!string.IsNullOrWhiteSpace(command.LinkUrl))
            {
                // The ! only quiets the nullable warning, since the check above already excludes
                // null; UtmParameters is passed even when null.
                post.SetLink(command.LinkUrl!, command.UtmParameters);
            }

            // Set scheduled time if provided and in the future
            if (command.ScheduledAt.HasValue && command.ScheduledAt.Value > DateTime.UtcNow)
            {
                // A ScheduledAt at or before now is ignored and the post stays unscheduled,
                // whereas ScheduleDppPostCommandHandler rejects such a time.
                post.Schedule(command.ScheduledAt.Value);
            }

            await _context.DppSocialPosts.AddAsync(post, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            // For each selected platform, ensure a PlatformConnection exists for the tenant+platform,
            // then create a DppSocialPostPlatform that references the post and the connection.
            foreach (var platform in command.Platforms)
            {
                // Looks up a non-deleted connection for this tenant and platform; if a platform is
                // listed twice, the second pass finds the same connection and a second
                // post-platform row is added for it.
                var connection = await _context.DppPlatformConnections
                    .FirstOrDefaultAsync(c => c.OrganizationId == tenantId.Value && c.Platform == platform && c.DeletedAt == null, cancellationToken);

                if (connection == null)
                {
                    connection = DppPlatformConnection.Create(tenantId.Value, platform);
                    _context.DppPlatformConnections.Add(connection);
                    // Saved at once so that the database query above finds this connection on
                    // later passes instead of creating a duplicate.
                    await _context.SaveChangesAsync(cancellationToken);
                }

                var postPlatform = DppSocialPostPlatform.Create(post.Id, connection.Id, platform);
                _context.DppSocialPostPlatforms.Add(postPlatform);
            }

            // Writes all post-platform rows in one save; if this fails, the post and any new
            // connections are already stored and the catch returns a failure.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Created DPP social post {PostId} for organization {OrganizationId}", post.Id, tenantId.Value);

            return new CreateDppSocialPostResult
            {
                Success = true,
                PostId = post.Id,
                Status = post.Status.ToString(),
                ScheduledAt = post.ScheduledAt
            };
        }
        catch (Exception ex)
        {
            // Exception details go only to the log, and the caller receives a fixed message.
            _logger.LogError(ex, "Error creating DPP social post");
            return new CreateDppSocialPostResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the social post"
            };
        }
    }
}
