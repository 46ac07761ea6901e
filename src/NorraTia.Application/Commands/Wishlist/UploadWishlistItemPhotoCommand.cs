using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Command to upload a photo for a wishlist item
/// </summary>
public class UploadWishlistItemPhotoCommand : ICommand<Common.Result<UploadWishlistItemPhotoResult>>
{
    /// <summary>
    /// Together with OrganizationId this selects the item and forms the storage folder for the
    /// file.
    /// </summary>
    public Guid WishlistItemId { get; set; }
    public Guid OrganizationId { get; set; }
    public string? Caption { get; set; }

    // File data - populated by controller
    public byte[] FileData { get; set; } = Array.Empty<byte>();
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
}

/// <summary>
/// Result of uploading a wishlist item photo
/// </summary>
public class UploadWishlistItemPhotoResult
{
    public bool Success { get; set; }
    public string? PhotoUrl { get; set; }
    public string? ErrorMessage { get; set; }
}
