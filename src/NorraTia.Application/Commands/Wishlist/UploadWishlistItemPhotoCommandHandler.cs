/*
 * Uploads one photo for a wishlist item and records its URL on the item. The steps run cheapest
 * first: the file bytes, name and content type are checked, then the item is loaded by id within
 * the organization (excluding soft-deleted rows), and then the subscription service is asked
 * whether the upload fits the plan's quota. Next the bytes go to storage, and only after a
 * successful upload is the returned URL attached to the item and saved. Each rejection returns a
 * failed Result with a message; any exception is logged and turned into a generic failure message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using NorraTia.Application.Common.Models;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Handler for UploadWishlistItemPhotoCommand
/// </summary>
public class UploadWishlistItemPhotoCommandHandler : ICommandHandler<UploadWishlistItemPhotoCommand, Common.Result<UploadWishlistItemPhotoResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IStorageService _storageService;
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly ILogger<UploadWishlistItemPhotoCommandHandler> _logger;

    public UploadWishlistItemPhotoCommandHandler(
        IApplicationDbContext context,
        IStorageService storageService,
        ISubscriptionEnforcementService subscriptionEnforcement,
        ILogger<UploadWishlistItemPhotoCommandHandler> logger)
    {
        _context = context;
        _storageService = storageService;
        _subscriptionEnforcement = subscriptionEnforcement;
        _logger = logger;
    }

    public async Task<Common.Result<UploadWishlistItemPhotoResult>> HandleAsync(UploadWishlistItemPhotoCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Validate file data
            if (command.FileData.Length == 0)
            {
                return Common.Result<UploadWishlistItemPhotoResult>.Failure("No file data provided");
            }

            // IsNullOrEmpty is used rather than IsNullOrWhiteSpace, so a name made only of spaces
            // passes this check.
            if (string.IsNullOrEmpty(command.FileName))
            {
                return Common.Result<UploadWishlistItemPhotoResult>.Failure("File name is required");
            }

            if (string.IsNullOrEmpty(command.ContentType))
            {
                return Common.Result<UploadWishlistItemPhotoResult>.Failure("Content type is required");
            }

            // Validate wishlist item exists
            var wishlistItem = await _context.WishlistItems
                .FirstOrDefaultAsync(w => w.Id == command.WishlistItemId &&
                    w.OrganizationId == command.OrganizationId &&
                    w.DeletedAt == null,
                    cancellationToken);

            if (wishlistItem == null)
            {
                return Common.Result<UploadWishlistItemPhotoResult>.Failure("Wishlist item not found");
            }

            // Check subscription quota limits
            var uploadQuotaResult = await _subscriptionEnforcement.CanUploadPhotosAsync(
                command.OrganizationId,
                command.WishlistItemId,
                photoCount: 1,
                totalSizeBytes: command.FileData.Length,
                cancellationToken);

            if (!uploadQuotaResult.IsAllowed)
            {
                _logger.LogWarning("Photo upload quota limit reached for organization {OrganizationId}: {DenialReason}",
                    command.OrganizationId, uploadQuotaResult.DenialReason);
                return Common.Result<UploadWishlistItemPhotoResult>.Failure(
                    uploadQuotaResult.DenialReason ?? "You have reached your plan's photo upload limit");
            }

            // Build the folder path
            var folderPath = $"organizations/{command.OrganizationId}/wishlist/{command.WishlistItemId}";

            // Upload the file
            var uploadResult = await _storageService.UploadFileAsync(
                command.FileData,
                command.FileName,
                command.ContentType,
                folderPath,
                cancellationToken: cancellationToken);

            // On a storage failure the item is left unchanged and nothing is saved.
            if (!uploadResult.IsSuccess)
            {
                _logger.LogError("Failed to upload wishlist photo: {Error}", uploadResult.Error);
                return Common.Result<UploadWishlistItemPhotoResult>.Failure($"Failed to upload photo: {uploadResult.Error}");
            }

            // Update the wishlist item with the new photo URL
            wishlistItem.AttachPhoto(uploadResult.Value.Url);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Photo uploaded successfully for wishlist item {WishlistItemId}: {PhotoUrl}",
                command.WishlistItemId, uploadResult.Value.Url);

            return Common.Result<UploadWishlistItemPhotoResult>.Success(new UploadWishlistItemPhotoResult
            {
                Success = true,
                PhotoUrl = uploadResult.Value.Url
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error uploading photo for wishlist item {WishlistItemId}", command.WishlistItemId);
            return Common.Result<UploadWishlistItemPhotoResult>.Failure("An error occurred while uploading the photo");
        }
    }
}
