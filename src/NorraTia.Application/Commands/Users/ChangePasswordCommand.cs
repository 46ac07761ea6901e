/*
 * Handles a request to change a user's own password. It first refuses any request whose target
 * user differs from the signed-in caller, then checks that the user row exists. It hands the check
 * of the current password and the change itself to the password service. Only when that service
 * succeeds does it stamp the user's modification time and save. Every outcome, including thrown
 * exceptions, comes back as a Result rather than an exception.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Users;

/// <summary>
/// Command to change a user's password
/// </summary>
public class ChangePasswordCommand : ICommand<Result<bool>>
{
    /// <summary>
    /// The ID of the user changing their password
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// The current password for verification
    /// </summary>
    public string CurrentPassword { get; set; } = string.Empty;

    /// <summary>
    /// The new password to set
    /// </summary>
    public string NewPassword { get; set; } = string.Empty;
}

/// <summary>
/// Handler for ChangePasswordCommand
/// </summary>
public class ChangePasswordCommandHandler : ICommandHandler<ChangePasswordCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IPasswordService _passwordService;
    private readonly ILogger<ChangePasswordCommandHandler> _logger;

    public ChangePasswordCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IPasswordService passwordService,
        ILogger<ChangePasswordCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _passwordService = passwordService;
        _logger = logger;
    }

    public async Task<Result<bool>> HandleAsync(ChangePasswordCommand request, CancellationToken cancellationToken)
    {
        try
        {
            // Verify the user is changing their own password
            if (request.UserId != _currentUserService.UserId)
            {
                // Both the caller's id and the requested id are logged, and the request is refused
                // before any database read or password check happens.
                _logger.LogWarning(
                    "User {CurrentUserId} attempted to change password for user {TargetUserId}",
                    _currentUserService.UserId,
                    request.UserId);
                return Result<bool>.Failure("You can only change your own password");
            }

            // Find the user
            var user = await _context.Users
                .FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);

            // A missing user fails here, so the password service is never called for an id that
            // has no row.
            if (user == null)
            {
                return Result<bool>.Failure("User not found");
            }

            // Use the password service to change the password
            var result = await _passwordService.ChangePasswordAsync(
                request.UserId,
                request.CurrentPassword,
                request.NewPassword);

            // The password service's error text is passed through to the caller; if it is null, a
            // fixed message is used instead.
            if (!result.IsSuccess)
            {
                _logger.LogWarning(
                    "Password change failed for user {UserId}: {Error}",
                    request.UserId,
                    result.Error);
                return Result<bool>.Failure(result.Error ?? "Password change failed");
            }

            // Update the modification timestamp
            user.UpdatedAt = DateTime.UtcNow;
            // UpdatedAt is stamped and saved only after the password service reports success, so a
            // rejected attempt leaves the row's timestamp unchanged by this handler.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Password changed successfully for user {UserId}", request.UserId);

            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is logged and turned into a failed Result
            // whose text ends with the exception's message, so this method does not throw to its
            // caller.
            _logger.LogError(ex, "Error changing password for user {UserId}", request.UserId);
            return Result<bool>.Failure("Failed to change password: " + ex.Message);
        }
    }
}
