namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of image fetching for a rolling stock.
/// </summary>
public enum ImageFetchStatus
{
    /// <summary>
    /// Not yet attempted to fetch.
    /// </summary>
    Pending = 0,

    /// <summary>
    /// Successfully fetched and cached.
    /// </summary>
    Success = 1,

    /// <summary>
    /// Fetch attempted but failed (no image found or error).
    /// </summary>
    Failed = 2,

    /// <summary>
    /// No image available from any source.
    /// </summary>
    NotAvailable = 3,

    /// <summary>
    /// User uploaded custom image.
    /// </summary>
    Manual = 4
}
