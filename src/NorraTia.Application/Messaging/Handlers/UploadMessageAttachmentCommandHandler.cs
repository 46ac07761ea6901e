/*
 * Stores a file for a conversation after three checks run in order: the current user must be an
 * active participant, the file size must fit the limit for the user's subscription tier, and the
 * content type must be on a fixed allow-list. Only after all three pass is the data sent to the
 * storage service. The file gets a fresh GUID-based name inside a folder for the organization and
 * conversation, and a thumbnail is requested. Each rejection returns Success = false with its own
 * message, and any exception is logged and returned as a generic error.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.Commands;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

/// <summary>
/// Handles uploading file attachments for messages
/// </summary>
public class UploadMessageAttachmentCommandHandler : ICommandHandler<UploadMessageAttachmentCommand, UploadAttachmentResult>
{
    private readonly IStorageService _storageService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IFeatureService _featureService;
    private readonly IApplicationDbContext _dbContext;
    private readonly ILogger<UploadMessageAttachmentCommandHandler> _logger;

    /// <summary>
    /// Limits are in bytes, so 5 * 1024 * 1024 is 5,242,880.
    /// </summary>
    private const long MaxFileSizeBasic = 5 * 1024 * 1024; // 5MB
    private const long MaxFileSizePro = 25 * 1024 * 1024; // 25MB
    private const long MaxFileSizeClub = 100 * 1024 * 1024; // 100MB

    /// <summary>
    /// Entries are matched against the lower-cased request content type, so they must stay lower
    /// case to match.
    /// </summary>
    private static readonly HashSet<string> AllowedContentTypes = new()
    {
        "image/jpeg", "image/jpg", "image/png", "image/gif", "image/webp",
        "application/pdf",
        "application/msword", "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        "application/vnd.ms-excel", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        "text/plain", "text/csv"
    };

    public UploadMessageAttachmentCommandHandler(
        IStorageService storageService,
        ICurrentUserService currentUserService,
        IFeatureService featureService,
        IApplicationDbContext dbContext,
        ILogger<UploadMessageAttachmentCommandHandler> logger)
    {
        _storageService = storageService;
        _currentUserService = currentUserService;
        _featureService = featureService;
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task<UploadAttachmentResult> HandleAsync(
        UploadMessageAttachmentCommand request,
        CancellationToken cancellationToken)
    {
        try
        {
            var userId = _currentUserService.UserId;
            var organizationId = _currentUserService.OrganizationId;

            // Verify user is a participant in the conversation
            var isParticipant = await _dbContext.ConversationParticipants
                .AnyAsync(p => p.ConversationId == request.ConversationId
                    && p.UserId == userId
                    && !p.HasLeft,
                    cancellationToken);

            // A participant row with HasLeft set does not count, so users who left the
            // conversation cannot upload. Returning early leaves storage untouched.
            if (!isParticipant)
            {
                return new UploadAttachmentResult
                {
                    Success = false,
                    Error = "You are not authorized to upload files to this conversation"
                };
            }

            // Get subscription for file size limits
            var subscription = await _featureService.GetSubscriptionAsync(userId);
            // A missing subscription, or any tier not listed here, falls to the basic limit. For
            // example, Pro allows 25MB and each of the three club tiers allows 100MB.
            var maxFileSize = subscription?.Tier switch
            {
                SubscriptionTier.Pro => MaxFileSizePro,
                SubscriptionTier.ClubPro or SubscriptionTier.Club_250 or SubscriptionTier.Club_Unlimited => MaxFileSizeClub,
                _ => MaxFileSizeBasic
            };

            // Validate file size
            if (request.FileSize > maxFileSize)
            {
                // The check is strictly greater than, so a file of exactly the limit passes. The
                // message turns bytes back into whole megabytes, so 26,214,400 / 1,048,576 gives
                // 25.
                return new UploadAttachmentResult
                {
                    Success = false,
                    Error = $"File size exceeds {maxFileSize / (1024 * 1024)}MB limit for your subscription tier"
                };
            }

            // Validate content type
            if (!AllowedContentTypes.Contains(request.ContentType.ToLowerInvariant()))
            {
                // The error shows the content type as it was sent, not lower-cased. If ContentType
                // is null, ToLowerInvariant throws and the catch block returns the generic error
                // instead.
                return new UploadAttachmentResult
                {
                    Success = false,
                    Error = $"File type '{request.ContentType}' is not allowed"
                };
            }

            // Generate unique filename
            var extension = Path.GetExtension(request.FileName);
            // Path.GetExtension keeps the leading dot, so report.PDF is stored as the GUID
            // followed by .PDF. A name with no extension is stored as the GUID alone. The client's
            // file name appears only in the result, never in the storage path.
            var uniqueFileName = $"{Guid.NewGuid()}{extension}";
            var folder = $"chat-attachments/{organizationId}/{request.ConversationId}";

            // Upload to storage
            var uploadResult = await _storageService.UploadFileAsync(
                request.FileData,
                uniqueFileName,
                request.ContentType,
                folder,
                generateThumbnail: true,
                cancellationToken);

            // Success needs both IsSuccess and a non-null Value. A null result, a failed result or
            // a missing value all fall through to the storage failure below.
            if (uploadResult?.IsSuccess == true && uploadResult.Value != null)
            {
                _logger.LogInformation(
                    "File '{FileName}' uploaded successfully to conversation {ConversationId}",
                    request.FileName, request.ConversationId);

                return new UploadAttachmentResult
                {
                    Url = uploadResult.Value.Url,
                    FileName = request.FileName,
                    FileSize = request.FileSize,
                    ContentType = request.ContentType,
                    Success = true
                };
            }

            return new UploadAttachmentResult
            {
                Success = false,
                Error = "Failed to upload file to storage"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error uploading message attachment for conversation {ConversationId}",
                request.ConversationId);

            // Unlike the validation failures, this returns no exception text, and the details go
            // only to the log.
            return new UploadAttachmentResult
            {
                Success = false,
                Error = "An error occurred while uploading the file"
            };
        }
    }
}
