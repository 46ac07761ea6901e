/*
 * Takes one photo sent through Telegram and turns it into a queued catalog item. The handler
 * checks for an active account link and a photo size within bounds. It then continues an existing
 * Batch session or creates a new Telegram BatchCatalogJob, uploads the bytes to storage, and
 * records a Photo plus a BatchCatalogItem numbered from the job's item count. One save commits
 * these together, after which the item is queued and the chat is acknowledged. User-facing
 * problems come back as a successful Result wrapping a Failed payload with an error code, so
 * callers must check both layers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Telegram;

/// <summary>
/// Command to submit a photo from Telegram for catalog processing.
/// Creates or continues a batch session and assigns the next sequence number.
/// </summary>
public class SubmitTelegramPhotoCommand : ICommand<Result<SubmitTelegramPhotoResult>>
{
    public long TelegramUserId { get; set; }
    public long TelegramChatId { get; set; }
    /// <summary>
    /// Defaults to an empty array, which the handler rejects as an empty file.
    /// </summary>
    public byte[] PhotoBytes { get; set; } = Array.Empty<byte>();
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Passed unchanged both to storage and to the Photo record, while the stored file name always
    /// ends in .jpg.
    /// </summary>
    public string ContentType { get; set; } = "image/jpeg";

    /// <summary>
    /// Mode for this photo submission (RapidFire or Batch)
    /// </summary>
    public TelegramSessionMode SessionMode { get; set; } = TelegramSessionMode.RapidFire;

    /// <summary>
    /// Existing session ID to continue. Null to start new session.
    /// </summary>
    public string? ExistingSessionId { get; set; }

    /// <summary>
    /// Optional hint for identification system
    /// </summary>
    public IdentificationSystem? IdentificationSystemHint { get; set; }

    /// <summary>
    /// Optional hint for 2-letter country code (e.g., "DE", "NO")
    /// </summary>
    public string? CountryCodeHint { get; set; }
}

/// <summary>
/// On success JobId, ItemId, SessionId and SequenceNumber are filled in; on failure only ErrorCode
/// and ErrorMessage are set.
/// </summary>
public class SubmitTelegramPhotoResult
{
    public bool Success { get; set; }
    public Guid JobId { get; set; }
    public Guid ItemId { get; set; }
    public string? SessionId { get; set; }
    public int SequenceNumber { get; set; }
    public SubmitPhotoError? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }

    public static SubmitTelegramPhotoResult Succeeded(Guid jobId, Guid itemId, string sessionId, int sequenceNumber)
    {
        return new SubmitTelegramPhotoResult
        {
            Success = true,
            JobId = jobId,
            ItemId = itemId,
            SessionId = sessionId,
            SequenceNumber = sequenceNumber
        };
    }

    public static SubmitTelegramPhotoResult Failed(SubmitPhotoError errorCode, string message)
    {
        return new SubmitTelegramPhotoResult
        {
            Success = false,
            ErrorCode = errorCode,
            ErrorMessage = message
        };
    }
}

public class SubmitTelegramPhotoCommandHandler : ICommandHandler<SubmitTelegramPhotoCommand, Result<SubmitTelegramPhotoResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IStorageService _storageService;
    private readonly IBatchCatalogQueueService _queueService;
    private readonly ITelegramNotificationService _telegramNotification;
    private readonly ILogger<SubmitTelegramPhotoCommandHandler> _logger;

    public SubmitTelegramPhotoCommandHandler(
        IApplicationDbContext context,
        IStorageService storageService,
        IBatchCatalogQueueService queueService,
        ITelegramNotificationService telegramNotification,
        ILogger<SubmitTelegramPhotoCommandHandler> logger)
    {
        _context = context;
        _storageService = storageService;
        _queueService = queueService;
        _telegramNotification = telegramNotification;
        _logger = logger;
    }

    public async Task<Result<SubmitTelegramPhotoResult>> HandleAsync(
        SubmitTelegramPhotoCommand command,
        CancellationToken cancellationToken = default)
    {
        // 1. Validate Telegram user is linked
        var accountLink = await _context.TelegramAccountLinks
            .FirstOrDefaultAsync(l => l.TelegramUserId == command.TelegramUserId && l.IsActive, cancellationToken);

        // An unlinked user gets a Failed payload inside a successful Result, so the bot can show
        // the message telling them to send /link.
        if (accountLink == null)
        {
            _logger.LogWarning(
                "Photo submission from unlinked Telegram user {TelegramUserId}",
                command.TelegramUserId);
            return Result<SubmitTelegramPhotoResult>.Success(
                SubmitTelegramPhotoResult.Failed(SubmitPhotoError.AccountNotLinked,
                    "Your Telegram account is not linked. Send /link to connect your account."));
        }

        // Update last used timestamp
        accountLink.RecordUsage();

        // 2. Validate photo size
        if (command.PhotoBytes.Length == 0)
        {
            // Returning here, or at the size check below, skips every SaveChangesAsync, so this
            // handler does not persist the RecordUsage change made above.
            return Result<SubmitTelegramPhotoResult>.Success(
                SubmitTelegramPhotoResult.Failed(SubmitPhotoError.InvalidFile, "Photo file is empty."));
        }

        // 20 * 1024 * 1024 = 20,971,520 bytes; because the test is strictly greater-than, a photo
        // of exactly that size is accepted.
        const long maxFileSize = 20 * 1024 * 1024; // 20MB
        if (command.PhotoBytes.Length > maxFileSize)
        {
            return Result<SubmitTelegramPhotoResult>.Success(
                SubmitTelegramPhotoResult.Failed(SubmitPhotoError.InvalidFile, "Photo file is too large (max 20MB)."));
        }

        // 3. Find or create session
        BatchCatalogJob? job = null;
        // A session is looked up only in Batch mode with an ID given; in RapidFire mode any
        // ExistingSessionId is ignored. The lookup is restricted to the linked organization,
        // Telegram mode and active jobs.
        if (!string.IsNullOrEmpty(command.ExistingSessionId) && command.SessionMode == TelegramSessionMode.Batch)
        {
            // Continue existing batch session
            job = await _context.BatchCatalogJobs
                .FirstOrDefaultAsync(j =>
                    j.SessionId == command.ExistingSessionId &&
                    j.OrganizationId == accountLink.OrganizationId &&
                    j.Mode == CatalogMode.Telegram &&
                    j.IsActive,
                    cancellationToken);

            // An unknown or ended session is reported to the user rather than silently replaced
            // with a new one.
            if (job == null)
            {
                return Result<SubmitTelegramPhotoResult>.Success(
                    SubmitTelegramPhotoResult.Failed(SubmitPhotoError.SessionNotFound,
                        "Batch session not found or has ended. Start a new session by sending another photo."));
            }
        }

        // Reached whenever no session was continued, so every RapidFire photo gets its own new
        // job.
        if (job == null)
        {
            // Create new Telegram job
            job = BatchCatalogJob.CreateTelegram(
                accountLink.OrganizationId,
                command.TelegramChatId,
                command.SessionMode,
                command.IdentificationSystemHint,
                command.CountryCodeHint);

            _context.BatchCatalogJobs.Add(job);
            // The job is committed before the upload; if the upload then fails, this new job stays
            // stored with no items.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created Telegram batch job {JobId} for user {TelegramUserId}, mode: {Mode}",
                job.Id, command.TelegramUserId, command.SessionMode);
        }

        // 4. Upload photo
        string originalPath;
        try
        {
            // The name combines the user ID, the UTC time to the second and a hyphen-free GUID, so
            // two photos sent in the same second still get distinct paths.
            var uniqueFileName = $"telegram_{command.TelegramUserId}_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.jpg";
            var relativePath = $"batch-catalog/{job.Id}/{uniqueFileName}";
            originalPath = await _storageService.UploadFileAsync(command.PhotoBytes, relativePath, command.ContentType, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any upload exception is turned into a StorageError result; no Photo or item is
            // created.
            _logger.LogError(ex, "Failed to upload photo for Telegram user {TelegramUserId}", command.TelegramUserId);
            return Result<SubmitTelegramPhotoResult>.Success(
                SubmitTelegramPhotoResult.Failed(SubmitPhotoError.StorageError, "Failed to upload photo. Please try again."));
        }

        // 5. Create photo record
        var photo = Photo.Create(
            accountLink.OrganizationId,
            job.Id,
            "BatchCatalogJob",
            originalPath,
            command.FileName,
            command.ContentType,
            command.PhotoBytes.Length,
            PhotoPosition.Side,
            accountLink.UserId,
            uploadSource: PhotoUploadSource.TelegramBot);

        // The photo is attached to the job through the owner type string "BatchCatalogJob" and
        // job.Id, with a fixed Side position.
        _context.Photos.Add(photo);

        // 6. Create batch item with the next sequence number
        var sequenceNumber = job.TotalItems + 1;
        // The sequence number is read before IncrementTotalItems runs; for example, a job with
        // TotalItems 2 gives this item sequence 3.
        var batchItem = BatchCatalogItem.CreateForPhoto(
            accountLink.OrganizationId,
            job.Id,
            photo.Id,
            sequenceNumber,
            command.FileName,
            command.PhotoBytes.Length);

        _context.BatchCatalogItems.Add(batchItem);
        job.IncrementTotalItems();

        // Start uploading phase on first photo
        if (job.Status == BatchCatalogStatus.Pending)
        {
            // Only the first photo moves a Pending job into the uploading phase; later photos
            // leave the status unchanged.
            job.StartUploading();
        }

        // This single save commits the photo, the item, the job's counter and status changes, and
        // the earlier RecordUsage together.
        await _context.SaveChangesAsync(cancellationToken);

        // 7. Queue for processing
        try
        {
            await _queueService.QueueItemForProcessingAsync(
                batchItem.Id,
                job.Id,
                accountLink.OrganizationId,
                photo.Id,
                sequenceNumber,
                command.FileName,
                priority: 5, // Normal priority for Telegram
                cancellationToken);
        }
        catch (Exception ex)
        {
            // A queueing failure is only logged; the item stays saved and the handler still
            // reports success.
            _logger.LogError(ex, "Failed to queue batch item {ItemId} for processing", batchItem.Id);
        }

        // 8. Send immediate acknowledgment to Telegram user
        await _telegramNotification.NotifyPhotoReceivedAsync(
            command.TelegramChatId,
            batchItem.Id,
            cancellationToken);

        // The acknowledgment call above is not wrapped in a try block, so an exception from it
        // reaches the caller after the item has already been saved.
        _logger.LogInformation(
            "Submitted Telegram photo for user {TelegramUserId}, job {JobId}, item {ItemId}, sequence {Sequence}",
            command.TelegramUserId, job.Id, batchItem.Id, sequenceNumber);

        // Returning the session ID lets the caller pass it back as ExistingSessionId so that later
        // Batch-mode photos join this job.
        return Result<SubmitTelegramPhotoResult>.Success(
            SubmitTelegramPhotoResult.Succeeded(job.Id, batchItem.Id, job.SessionId!, sequenceNumber));
    }
}
