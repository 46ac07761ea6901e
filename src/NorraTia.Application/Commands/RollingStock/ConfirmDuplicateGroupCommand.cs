/*
 * Confirms a detected duplicate group for the current user by passing the group id, the user id
 * and the optional notes to IDuplicateDetectionService. An empty group id or a missing user
 * context fails before the service is called. Any exception from the service is logged and
 * returned as a generic failure.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

public class ConfirmDuplicateGroupCommand : ICommand<Result<bool>>
{
    public Guid GroupId { get; set; }
    public string? Notes { get; set; }
}

public class ConfirmDuplicateGroupHandler : ICommandHandler<ConfirmDuplicateGroupCommand, Result<bool>>
{
    private readonly IDuplicateDetectionService _service;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<ConfirmDuplicateGroupHandler> _logger;

    public ConfirmDuplicateGroupHandler(
        IDuplicateDetectionService service,
        ICurrentUserService currentUserService,
        ILogger<ConfirmDuplicateGroupHandler> logger)
    {
        _service = service;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Result<bool>> HandleAsync(ConfirmDuplicateGroupCommand command, CancellationToken cancellationToken)
    {
        try
        {
            if (command.GroupId == Guid.Empty)
                return Result<bool>.Failure("GroupId required");

            var userId = _currentUserService.UserId;
            // Guid.Empty from the current user service is treated as having no user context.
            if (userId == Guid.Empty)
                return Result<bool>.Failure("No user context");

            await _service.ConfirmAsync(command.GroupId, userId, command.Notes, cancellationToken);

            // A successful result always carries true; failures are reported through Failure
            // rather than a false value.
            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error confirming duplicate group {GroupId}", command.GroupId);
            return Result<bool>.Failure("Failed to confirm duplicate group");
        }
    }
}
