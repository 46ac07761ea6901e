/*
 * Dismisses a duplicate group on behalf of the current user by passing the group id, user id and
 * optional notes to the duplicate detection service. Outcomes are reported as a Result instead of
 * exceptions.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

public class DismissDuplicateGroupCommand : ICommand<Result<bool>>
{
    public Guid GroupId { get; set; }
    public string? Notes { get; set; }
}

public class DismissDuplicateGroupHandler : ICommandHandler<DismissDuplicateGroupCommand, Result<bool>>
{
    private readonly IDuplicateDetectionService _service;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<DismissDuplicateGroupHandler> _logger;

    public DismissDuplicateGroupHandler(
        IDuplicateDetectionService service,
        ICurrentUserService currentUserService,
        ILogger<DismissDuplicateGroupHandler> logger)
    {
        _service = service;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Result<bool>> HandleAsync(DismissDuplicateGroupCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Both guards return a failure before the service is called: an empty group id, and a
            // missing user reported as Guid.Empty.
            if (command.GroupId == Guid.Empty)
                return Result<bool>.Failure("GroupId required");
            var uid = _currentUserService.UserId;
            if (uid == Guid.Empty)
                return Result<bool>.Failure("No user context");

            // Notes are passed through unchanged and may be null.
            await _service.DismissAsync(command.GroupId, uid, command.Notes, cancellationToken);
            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            // The exception is only logged. The caller receives a generic failure message with no
            // exception detail.
            _logger.LogError(ex, "Error dismissing duplicate group {GroupId}", command.GroupId);
            return Result<bool>.Failure("Failed to dismiss duplicate group");
        }
    }
}
