/*
 * Looks up one user's notification preferences, skipping soft-deleted rows, and maps them to a DTO
 * inside a successful result. When no stored row matches, a default set is built in memory for
 * that user and mapped the same way, so a missing row still produces a success result. Any
 * exception during the lookup or the mapping is logged with the user id and returned as a failure
 * result with a generic message.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Notifications;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Notifications;

public class GetNotificationPreferencesQuery : IQuery<Result<NotificationPreferencesDto>>
{
    public Guid UserId { get; set; }

    public GetNotificationPreferencesQuery(Guid userId)
    {
        UserId = userId;
    }
}

public class GetNotificationPreferencesQueryHandler : IQueryHandler<GetNotificationPreferencesQuery, Result<NotificationPreferencesDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly ILogger<GetNotificationPreferencesQueryHandler> _logger;

    public GetNotificationPreferencesQueryHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        ILogger<GetNotificationPreferencesQueryHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _logger = logger;
    }

    public async Task<Result<NotificationPreferencesDto>> HandleAsync(
        GetNotificationPreferencesQuery query,
        CancellationToken cancellationToken)
    {
        // Catching here means a database or mapping error reaches the caller as a failure result,
        // not as an exception.
        try
        {
            // Get user's preferences
            var preferences = await _unitOfWork.NotificationPreferences.Query()
                .FirstOrDefaultAsync(p => p.UserId == query.UserId && p.DeletedAt == null, cancellationToken);

            // The defaults are not added to the unit of work or saved here, so each later query
            // for the same user builds them again until a row is stored.
            if (preferences == null)
            {
                // Create default preferences if none exist
                preferences = NotificationPreferences.CreateDefault(query.UserId);
                return Result<NotificationPreferencesDto>.Success(_mapper.Map<NotificationPreferencesDto>(preferences));
            }

            return Result<NotificationPreferencesDto>.Success(_mapper.Map<NotificationPreferencesDto>(preferences));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving notification preferences for user {UserId}", query.UserId);
            return Result<NotificationPreferencesDto>.Failure("An error occurred while retrieving notification preferences");
        }
    }
}
