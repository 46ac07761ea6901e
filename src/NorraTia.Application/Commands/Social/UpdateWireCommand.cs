/*
 * Edits a wire's content, title and linked photos, then returns the updated wire as a DTO inside a
 * result object. The handler checks in order: content is not blank, the wire exists in the
 * caller's organization and is not soft-deleted, and the caller owns it. It then saves once and
 * builds the response from the same tracked entity. Failures return a result with Success false
 * and a message instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;

namespace NorraTia.Application.Commands.Social;

/// <summary>
/// Command to update a wire's content
/// </summary>
public class UpdateWireCommand
{
    public Guid WireId { get; set; }
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
    public string Content { get; set; } = string.Empty;
    public string? Title { get; set; }
    public List<Guid> PhotoIds { get; set; } = new();
}

/// <summary>
/// Result of updating a wire
/// </summary>
public class UpdateWireResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public WireDto? Wire { get; set; }
}

/// <summary>
/// Handler for update wire endpoints
/// </summary>
public class UpdateWireCommandHandler
{
    private readonly IApplicationDbContext _context;

    public UpdateWireCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<UpdateWireResult> HandleAsync(UpdateWireCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Whitespace-only content is rejected here, before any database query runs.
            if (string.IsNullOrWhiteSpace(command.Content))
            {
                return new UpdateWireResult
                {
                    Success = false,
                    ErrorMessage = "Wire content cannot be empty"
                };
            }

            // Photos are loaded so that the response's PhotoUrls lists both existing and newly
            // linked photos. User is loaded for the display name. A wire in another organization
            // or one with DeletedAt set is reported as not found.
            var wire = await _context.Wires
                .Include(w => w.User)
                .Include(w => w.Photos)
                .FirstOrDefaultAsync(w => w.Id == command.WireId
                    && w.OrganizationId == command.OrganizationId
                    && w.DeletedAt == null, cancellationToken);

            if (wire == null)
            {
                return new UpdateWireResult
                {
                    Success = false,
                    ErrorMessage = "Wire not found"
                };
            }

            // Verify ownership
            if (wire.UserId != command.UserId)
            {
                return new UpdateWireResult
                {
                    Success = false,
                    ErrorMessage = "You can only edit your own wires"
                };
            }

            wire.Content = command.Content;
            // Title is always overwritten, so a command with a null Title clears any existing
            // title.
            wire.Title = command.Title;

            // Link newly uploaded photos
            if (command.PhotoIds.Any())
            {
                // Only photos in the same organization are linked; unknown or foreign IDs are
                // skipped without an error. Photos are only added here, never removed, so leaving
                // out an ID does not unlink that photo.
                var photos = await _context.Photos
                    .Where(p => command.PhotoIds.Contains(p.Id) && p.OrganizationId == command.OrganizationId)
                    .ToListAsync(cancellationToken);
                foreach (var photo in photos)
                {
                    wire.Photos.Add(photo);
                }
            }

            // One save persists the content, the title and the new photo links together.
            await _context.SaveChangesAsync(cancellationToken);

            // Get profile for response
            var userProfile = await _context.UserProfiles
                .FirstOrDefaultAsync(up => up.UserId == wire.UserId && up.DeletedAt == null, cancellationToken);

            // UserName falls back to "Unknown" when the user is not loaded. UserAvatarUrl is null
            // when the user has no profile that isn't soft-deleted.
            var dto = new WireDto
            {
                Id = wire.Id,
                UserId = wire.UserId,
                UserName = wire.User?.UserName ?? "Unknown",
                UserAvatarUrl = userProfile?.AvatarUrl,
                OrganizationId = wire.OrganizationId,
                Content = wire.Content,
                Title = wire.Title,
                WireType = wire.WireType.ToString(),
                EntityType = wire.EntityType,
                EntityId = wire.EntityId,
                ThumbnailUrl = wire.ThumbnailUrl,
                SignalCount = wire.SignalCount,
                PlatformTalkCount = wire.PlatformTalkCount,
                RouteCount = wire.RouteCount,
                ViewCount = wire.ViewCount,
                PrivacyLevel = wire.PrivacyLevel.ToString(),
                IsPinned = wire.IsPinned,
                IsFlash = wire.IsFlash,
                FlashPromotedAt = wire.FlashPromotedAt,
                CommentsEnabled = wire.CommentsEnabled,
                PublicId = wire.PublicId,
                SentAt = wire.SentAt,
                CreatedAt = wire.CreatedAt,
                PhotoUrls = wire.Photos.Select(p => p.Url).ToList()
            };

            return new UpdateWireResult
            {
                Success = true,
                Wire = dto
            };
        }
        catch (Exception ex)
        {
            // Every exception, including a cancellation from the token, ends here, and its message
            // is included in ErrorMessage.
            return new UpdateWireResult
            {
                Success = false,
                ErrorMessage = $"Failed to update wire: {ex.Message}"
            };
        }
    }
}
