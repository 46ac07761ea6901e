/*
 * Adds a museum to a user's favorites after checking that the user exists and that the target is a
 * museum-type organization that has not been soft-deleted. The handler runs three existence
 * queries in order. It writes a UserMuseumFavorite row only when none exists yet for the user and
 * museum pair, so repeating the same command is reported as success without a second row. Any
 * exception is logged and returned as a failed Result whose message carries the exception text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;

namespace NorraTia.Application.Commands.Museums;

public class AddMuseumFavoriteCommand : ICommand<Result<bool>>
{
    public Guid UserId { get; set; }
    public Guid MuseumId { get; set; }
}

public class AddMuseumFavoriteCommandHandler : ICommandHandler<AddMuseumFavoriteCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<AddMuseumFavoriteCommandHandler> _logger;

    public AddMuseumFavoriteCommandHandler(
        IApplicationDbContext context,
        ILogger<AddMuseumFavoriteCommandHandler> logger)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<bool>> HandleAsync(AddMuseumFavoriteCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var userExists = await _context.Users
                .AnyAsync(u => u.Id == command.UserId, cancellationToken);

            if (!userExists)
            {
                return Result<bool>.Failure("User not found.");
            }

            // Only organizations whose Type is Museum and whose DeletedAt is null count, so a
            // soft-deleted museum or an organization of another type yields "Museum not found."
            var museumExists = await _context.Organizations
                .AnyAsync(o => o.Id == command.MuseumId
                    && o.Type == Domain.Enums.OrganizationType.Museum
                    && o.DeletedAt == null, cancellationToken);

            if (!museumExists)
            {
                return Result<bool>.Failure("Museum not found.");
            }

            var alreadyFavorite = await _context.UserMuseumFavorites
                .AnyAsync(f => f.UserId == command.UserId && f.MuseumId == command.MuseumId, cancellationToken);

            // If the pair is already stored, this returns Success(true) without saving, so a
            // second identical call still leaves one row.
            if (alreadyFavorite)
            {
                return Result<bool>.Success(true);
            }

            var favorite = UserMuseumFavorite.Create(command.UserId, command.MuseumId);

            _context.UserMuseumFavorites.Add(favorite);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("User {UserId} favorited museum {MuseumId}", command.UserId, command.MuseumId);

            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding museum favorite for user {UserId}, museum {MuseumId}", command.UserId, command.MuseumId);
            // Unlike the not-found failures, this message appends the raw exception message to the
            // fixed prefix.
            return Result<bool>.Failure("Failed to add favorite: " + ex.Message);
        }
    }
}
