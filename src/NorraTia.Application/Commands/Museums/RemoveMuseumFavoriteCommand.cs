/*
 * Removes a user's favorite mark on a museum and treats removal as idempotent. The favorite is
 * looked up by user id and museum id, then deleted and saved if found, and success is reported
 * either way. Any exception during the lookup or the save is logged and turned into a Failure
 * result carrying the exception message instead of being rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Commands.Museums;

public class RemoveMuseumFavoriteCommand : ICommand<Result<bool>>
{
    public Guid UserId { get; set; }
    public Guid MuseumId { get; set; }
}

public class RemoveMuseumFavoriteCommandHandler : ICommandHandler<RemoveMuseumFavoriteCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RemoveMuseumFavoriteCommandHandler> _logger;

    public RemoveMuseumFavoriteCommandHandler(
        IApplicationDbContext context,
        ILogger<RemoveMuseumFavoriteCommandHandler> logger)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<bool>> HandleAsync(RemoveMuseumFavoriteCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var favorite = await _context.UserMuseumFavorites
                .FirstOrDefaultAsync(f => f.UserId == command.UserId && f.MuseumId == command.MuseumId, cancellationToken);

            // When no favorite is found, the handler returns Success without saving or logging.
            // Repeating the same request, or removing a favorite that never existed, is therefore
            // not an error.
            if (favorite == null)
            {
                return Result<bool>.Success(true);
            }

            _context.UserMuseumFavorites.Remove(favorite);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("User {UserId} removed favorite for museum {MuseumId}", command.UserId, command.MuseumId);

            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            // Both ids are logged with the exception so a failed removal can be traced to the
            // specific user and museum pair.
            _logger.LogError(ex, "Error removing museum favorite for user {UserId}, museum {MuseumId}", command.UserId, command.MuseumId);
            return Result<bool>.Failure("Failed to remove favorite: " + ex.Message);
        }
    }
}
