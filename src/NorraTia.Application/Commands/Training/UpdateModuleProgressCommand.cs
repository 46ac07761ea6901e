/*
 * Saves a user's playback position, watch time, notes and bookmarks for one module inside a
 * certificate enrollment. The handler checks the signed-in user, then loads the certificate only
 * if it belongs to that user, has no DeletedAt value and is InProgress. It then loads the matching
 * module progress row, which must already exist. A completed module returns its stored figures
 * without changes; otherwise the progress entity updates itself and the changes are saved once. On
 * success, the figures returned are read back from the entity, not echoed from the command.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Command to update training module progress (video playback, notes, etc.)
/// </summary>
public class UpdateModuleProgressCommand : ICommand<UpdateModuleProgressResult>
{
    /// <summary>
    /// ID of the certificate enrollment this module belongs to
    /// </summary>
    public Guid CertificateId { get; set; }

    /// <summary>
    /// ID of the certification module being updated
    /// </summary>
    public Guid ModuleId { get; set; }

    /// <summary>
    /// Current video position in seconds
    /// </summary>
    public int VideoPositionSeconds { get; set; }

    /// <summary>
    /// Video completion percentage (0-100)
    /// </summary>
    public decimal VideoCompletionPercent { get; set; }

    /// <summary>
    /// Additional time spent in this session (seconds)
    /// </summary>
    public int AdditionalTimeSeconds { get; set; }

    /// <summary>
    /// Optional notes taken during the module (JSON array)
    /// </summary>
    public string? NotesJson { get; set; }

    /// <summary>
    /// Optional bookmarks (JSON array)
    /// </summary>
    public string? BookmarksJson { get; set; }
}

/// <summary>
/// Result from updating module progress
/// </summary>
public class UpdateModuleProgressResult
{
    public bool Success { get; set; }
    public Guid ModuleProgressId { get; set; }
    /// <summary>
    /// These values come from the stored progress entity, so TotalTimeSpentSeconds is the running
    /// total rather than the AdditionalTimeSeconds sent in the command.
    /// </summary>
    public decimal VideoCompletionPercent { get; set; }
    public int TotalTimeSpentSeconds { get; set; }
    public bool ModuleCompleted { get; set; }
    /// <summary>
    /// This can be set even when Success is true: an already completed module comes back with a
    /// message alongside its stored figures.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

public class UpdateModuleProgressCommandHandler : ICommandHandler<UpdateModuleProgressCommand, UpdateModuleProgressResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<UpdateModuleProgressCommandHandler> _logger;

    public UpdateModuleProgressCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<UpdateModuleProgressCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<UpdateModuleProgressResult> HandleAsync(
        UpdateModuleProgressCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var userId = _currentUserService.UserId;
            // Guid.Empty means no signed-in user; the check comes first, so no query runs for
            // anonymous calls.
            if (userId == Guid.Empty)
            {
                return new UpdateModuleProgressResult
                {
                    Success = false,
                    ErrorMessage = "User not authenticated"
                };
            }

            // Get the certificate and verify ownership
            var certificate = await _context.Certificates
                .FirstOrDefaultAsync(c => c.Id == command.CertificateId &&
                                          c.UserId == userId &&
                                          c.DeletedAt == null,
                    cancellationToken);

            // The match includes UserId and requires DeletedAt to be null, so a certificate owned
            // by someone else, or one with DeletedAt set, reads as not found rather than
            // forbidden.
            if (certificate == null)
            {
                return new UpdateModuleProgressResult
                {
                    Success = false,
                    ErrorMessage = "Certificate enrollment not found"
                };
            }

            // Any status other than InProgress is refused, so a certificate in another state is
            // never changed by this handler.
            if (certificate.Status != Domain.Enums.CertificateStatus.InProgress)
            {
                return new UpdateModuleProgressResult
                {
                    Success = false,
                    ErrorMessage = "Cannot update progress for a certificate that is not in progress"
                };
            }

            // Get the module progress
            var progress = await _context.ModuleProgresses
                .FirstOrDefaultAsync(mp => mp.CertificateId == command.CertificateId &&
                                           mp.ModuleId == command.ModuleId &&
                                           mp.UserId == userId &&
                                           mp.DeletedAt == null,
                    cancellationToken);

            // This handler only updates existing progress rows. A module that was never started
            // returns an error instead of having a row created for it.
            if (progress == null)
            {
                return new UpdateModuleProgressResult
                {
                    Success = false,
                    ErrorMessage = "Module progress not found. Please start the module first."
                };
            }

            // A repeated save after completion changes nothing: it reports the stored position and
            // time with Success true, so callers do not treat it as a failure.
            if (progress.Status == Domain.Enums.ModuleProgressStatus.Completed)
            {
                return new UpdateModuleProgressResult
                {
                    Success = true,
                    ModuleProgressId = progress.Id,
                    VideoCompletionPercent = progress.VideoCompletionPercent,
                    TotalTimeSpentSeconds = progress.TimeSpentSeconds,
                    ModuleCompleted = true,
                    ErrorMessage = "Module is already completed"
                };
            }

            // Update video progress
            progress.UpdateVideoProgress(
                command.VideoPositionSeconds,
                command.VideoCompletionPercent,
                command.AdditionalTimeSeconds);

            // Update notes and bookmarks if provided
            if (!string.IsNullOrWhiteSpace(command.NotesJson))
            {
                // Null, empty or whitespace notes skip SetNotes, so a command that leaves notes
                // out keeps the ones already stored.
                progress.SetNotes(command.NotesJson);
            }

            if (!string.IsNullOrWhiteSpace(command.BookmarksJson))
            {
                // Bookmarks follow the same rule as notes: a blank value leaves the stored
                // bookmarks as they are.
                progress.SetBookmarks(command.BookmarksJson);
            }

            // One save after all the setters writes the video, note and bookmark changes together;
            // an exception here reaches the catch block and nothing is reported as saved.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "User {UserId} updated progress for module {ModuleId}: {CompletionPercent}% complete, {TotalTime}s total time",
                userId,
                command.ModuleId,
                progress.VideoCompletionPercent,
                progress.TimeSpentSeconds);

            // ModuleCompleted is read after UpdateVideoProgress ran, so it reflects any status
            // change that call made to the entity during this request.
            return new UpdateModuleProgressResult
            {
                Success = true,
                ModuleProgressId = progress.Id,
                VideoCompletionPercent = progress.VideoCompletionPercent,
                TotalTimeSpentSeconds = progress.TimeSpentSeconds,
                ModuleCompleted = progress.Status == Domain.Enums.ModuleProgressStatus.Completed
            };
        }
        catch (Exception ex)
        {
            // The catch covers every exception, including cancellation, logs both ids, and returns
            // a generic message without exception details.
            _logger.LogError(ex,
                "Error updating module progress for module {ModuleId} in certificate {CertificateId}",
                command.ModuleId,
                command.CertificateId);
            return new UpdateModuleProgressResult
            {
                Success = false,
                ErrorMessage = "An error occurred while updating module progress"
            };
        }
    }
}
