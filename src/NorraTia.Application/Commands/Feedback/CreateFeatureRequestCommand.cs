/*
 * Defines the feature-request command, its result and its handler. The handler rejects a blank
 * title or description and sanitizes the title, description and optional use case. It then creates
 * and saves a FeatureRequest, logs it and starts a confirmation notification without waiting for
 * it. Any exception, including a failed save, is logged and returned as an unsuccessful result
 * with a generic message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Feedback;

/// <summary>
/// Create feature request command
/// </summary>
public class CreateFeatureRequestCommand : ICommand<CreateFeatureRequestResult>
{
    public Guid UserId { get; set; }
    /// <summary>
    /// Unlike UserId this is nullable, and it is passed straight to FeatureRequest.Create, so a
    /// request can be created without an organization.
    /// </summary>
    public Guid? OrganizationId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "other" and is handed to the entity and to the notification as given.
    /// </summary>
    public string Category { get; set; } = "other";
    public string? UseCase { get; set; }
    /// <summary>
    /// Requests are public unless the caller sets false; IsAnonymous defaults to false.
    /// </summary>
    public bool IsPublic { get; set; } = true;
    public bool IsAnonymous { get; set; }
}

public class CreateFeatureRequestResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// FeatureRequestId and PublicId are filled only on success; failed results leave both null.
    /// </summary>
    public Guid? FeatureRequestId { get; set; }
    public string? PublicId { get; set; }
}

public class CreateFeatureRequestCommandHandler : ICommandHandler<CreateFeatureRequestCommand, CreateFeatureRequestResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IFeedbackSanitizer _sanitizer;
    private readonly IFeedbackNotificationService _notificationService;
    private readonly ILogger<CreateFeatureRequestCommandHandler> _logger;

    public CreateFeatureRequestCommandHandler(
        IApplicationDbContext context,
        IFeedbackSanitizer sanitizer,
        IFeedbackNotificationService notificationService,
        ILogger<CreateFeatureRequestCommandHandler> logger)
    {
        _context = context;
        _sanitizer = sanitizer;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<CreateFeatureRequestResult> HandleAsync(CreateFeatureRequestCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Validate required fields
            if (string.IsNullOrWhiteSpace(command.Title))
            {
                return new CreateFeatureRequestResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Title is required"
                };
            }

            if (string.IsNullOrWhiteSpace(command.Description))
            {
                return new CreateFeatureRequestResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Description is required"
                };
            }

            // Sanitize input
            var sanitizedTitle = _sanitizer.SanitizeText(command.Title);
            var sanitizedDescription = _sanitizer.SanitizeText(command.Description);
            // Only null skips sanitizing; an empty or whitespace-only use case still goes through
            // SanitizeText.
            var sanitizedUseCase = command.UseCase != null ? _sanitizer.SanitizeText(command.UseCase) : null;

            // Create feature request
            var featureRequest = FeatureRequest.Create(
                userId: command.UserId,
                title: sanitizedTitle,
                description: sanitizedDescription,
                category: command.Category,
                useCase: sanitizedUseCase,
                organizationId: command.OrganizationId,
                isPublic: command.IsPublic,
                isAnonymous: command.IsAnonymous);

            _context.FeatureRequests.Add(featureRequest);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Feature request {PublicId} created by user {UserId}: {Title}",
                featureRequest.PublicId, command.UserId, command.Title);

            // The discard makes the unawaited call explicit. The result is returned as soon as the
            // save completes, without waiting for the confirmation, and the call gets
            // CancellationToken.None rather than the request token.
            _ = _notificationService.SendFeatureRequestConfirmationAsync(
                command.UserId,
                command.Title,
                featureRequest.PublicId,
                command.Category,
                CancellationToken.None);

            return new CreateFeatureRequestResult
            {
                IsSuccess = true,
                FeatureRequestId = featureRequest.Id,
                PublicId = featureRequest.PublicId
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating feature request for user {UserId}", command.UserId);
            // Unlike the validation failures, this message does not say which field or step
            // failed.
            return new CreateFeatureRequestResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while submitting your feature request"
            };
        }
    }
}
