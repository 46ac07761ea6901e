/*
 * Records that a user routed a wire, optionally toward a line, within the current tenant. The
 * handler checks that a tenant context exists and that the command's organization matches it. It
 * then loads the wire across query filters, rejects a second live route by the same user, and
 * validates the target line if one is given. Next it adds the route, bumps the wire's route count,
 * saves, and increments the user's progress if a record exists. Every failure, exceptions
 * included, comes back as Success false with a message.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;

namespace NorraTia.Application.Commands.Social;

/// <summary>
/// Handler for routing wire endpoints
/// </summary>
public class RouteWireCommandHandler
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public RouteWireCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<RouteWireResult> HandleAsync(RouteWireCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var currentTenantId = _tenantService.CurrentTenantId;
            // A null tenant and Guid.Empty are both treated as having no tenant.
            if (currentTenantId == null || currentTenantId == Guid.Empty)
            {
                return new RouteWireResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Rejects any command that names an organization other than the current tenant.
            if (command.OrganizationId != currentTenantId.Value)
            {
                return new RouteWireResult
                {
                    Success = false,
                    ErrorMessage = "Organization mismatch"
                };
            }

            // Verify wire exists
            var wire = await _context.Wires
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(w => w.Id == command.WireId && w.DeletedAt == null, cancellationToken);

            // IgnoreQueryFilters lifts the context's global filters, so soft deletion is
            // re-checked in the query and IsWireVisibleTo decides visibility for the command's
            // organization. A wire that fails either check is reported as not found, the same as a
            // missing one.
            if (wire == null || !GiveSignalCommandHandler.IsWireVisibleTo(wire, command.OrganizationId))
            {
                return new RouteWireResult
                {
                    Success = false,
                    ErrorMessage = "Wire not found"
                };
            }

            // Check if user has already routed this wire
            var existingRoute = await _context.Routes
                .FirstOrDefaultAsync(r => r.WireId == command.WireId &&
                                        r.UserId == command.UserId &&
                                        r.DeletedAt == null,
                                   cancellationToken);

            // Only undeleted routes count here, so a user whose earlier route was deleted can
            // route the same wire again.
            if (existingRoute != null)
            {
                return new RouteWireResult
                {
                    Success = false,
                    ErrorMessage = "You have already routed this wire"
                };
            }

            // Verify target line exists if specified
            Domain.Entities.Line? line = null;
            // With no line id given, line stays null and the DTO's RouteToLineName is null.
            if (command.RouteToLineId.HasValue)
            {
                line = await _context.Lines
                    .FirstOrDefaultAsync(l => l.Id == command.RouteToLineId.Value && l.DeletedAt == null, cancellationToken);

                if (line == null)
                {
                    return new RouteWireResult
                    {
                        Success = false,
                        ErrorMessage = "Line not found"
                    };
                }
            }

            // Create route
            var route = NorraTia.Domain.Entities.Route.Create(
                command.WireId,
                command.UserId,
                command.OrganizationId,
                command.RouteToLineId,
                command.Comment);

            await _context.Routes.AddAsync(route, cancellationToken);

            // Update wire route count
            wire.RouteCount++;

            // The wire loaded above is tracked, so this one save writes both the new route and the
            // incremented RouteCount.
            await _context.SaveChangesAsync(cancellationToken);

            // Update Telegraph Operator progress - track routes
            var progress = await _context.TelegraphOperatorProgress
                .FirstOrDefaultAsync(p => p.UserId == command.UserId, cancellationToken);
            // No progress record is created here, so users without one are skipped and the second
            // save does not run.
            if (progress != null)
            {
                progress.TotalRoutes++;
                await _context.SaveChangesAsync(cancellationToken);
            }

            // Get user info for response
            var user = await _context.Users
                .FirstOrDefaultAsync(u => u.Id == command.UserId, cancellationToken);

            var userProfile = await _context.UserProfiles
                .FirstOrDefaultAsync(up => up.UserId == command.UserId && up.DeletedAt == null, cancellationToken);

            // A missing user falls back to "Unknown", and a missing or deleted profile leaves the
            // avatar null.
            var dto = new RouteDto
            {
                Id = route.Id,
                WireId = route.WireId,
                UserId = route.UserId,
                UserName = user?.UserName ?? "Unknown",
                UserAvatarUrl = userProfile?.AvatarUrl,
                RouteToLineId = route.RouteToLineId,
                RouteToLineName = line?.Name,
                Comment = route.Comment,
                RoutedAt = route.RoutedAt,
                PublicId = route.PublicId
            };

            return new RouteWireResult
            {
                Success = true,
                Route = dto
            };
        }
        catch (Exception ex)
        {
            // The exception's own message is passed through in ErrorMessage.
            return new RouteWireResult
            {
                Success = false,
                ErrorMessage = $"Failed to route wire: {ex.Message}"
            };
        }
    }
}
