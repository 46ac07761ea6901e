using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Cleanup;

/// <summary>
/// Command to cleanup (permanently delete) photos that have been soft-deleted
/// longer than the specified retention period (default 30 days).
/// This removes the stored files and the database records.
/// </summary>
public class CleanupDeletedPhotosCommand : ICommand<CleanupDeletedPhotosResult>
{
    /// <summary>
    /// Days after deletion to permanently remove. Default is 30 days.
    /// </summary>
    public int RetentionDays { get; set; } = 30;
}

public class CleanupDeletedPhotosResult
{
    public bool Success { get; set; }
    public int PhotosDeleted { get; set; }
    /// <summary>
    /// Photos whose stored files could not be removed are counted here apart from PhotosDeleted.
    /// </summary>
    public int PhotosWithStorageErrors { get; set; }
    public List<Guid> DeletedPhotoIds { get; set; } = new();
    public string? ErrorMessage { get; set; }
}
