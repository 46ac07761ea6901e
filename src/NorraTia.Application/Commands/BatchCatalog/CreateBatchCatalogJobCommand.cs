/*
 * Creates a batch catalog job for the current organization and user, in either batch-upload or
 * rapid-capture mode. The handler checks for tenant and user context, builds the entity through
 * the factory for the requested mode, stamps the creator and saves it. It then logs the new job
 * and returns it as a DTO inside a Result. Every exception raised along the way is turned into a
 * failed Result rather than thrown. A separate result type offers factories for success, plain
 * failure and a quota-exceeded outcome that suggests an upgrade tier.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.BatchCatalog;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.BatchCatalog;

// ============================================================================
// COMMAND
// ============================================================================

public class CreateBatchCatalogJobCommand : ICommand<Result<BatchCatalogJobDto>>
{
    /// <summary>
    /// The mode for the batch job (BatchUpload or RapidCapture)
    /// </summary>
    public CatalogMode Mode { get; set; }

    /// <summary>
    /// Optional name for the job
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Optional identification system hint
    /// </summary>
    public IdentificationSystem? IdentificationSystemHint { get; set; }

    /// <summary>
    /// Optional country code hint
    /// </summary>
    public string? CountryCodeHint { get; set; }

    /// <summary>
    /// For RapidCapture mode: the upload session ID to process
    /// </summary>
    public string? SessionId { get; set; }

    /// <summary>
    /// Creates a BatchUpload job command
    /// </summary>
    public static CreateBatchCatalogJobCommand ForBatchUpload(
        string? name = null,
        IdentificationSystem? identificationSystem = null,
        string? countryCode = null)
    {
        // SessionId stays null here, so a batch-upload command never carries an upload session.
        return new CreateBatchCatalogJobCommand
        {
            Mode = CatalogMode.BatchUpload,
            Name = name,
            IdentificationSystemHint = identificationSystem,
            CountryCodeHint = countryCode
        };
    }

    /// <summary>
    /// Creates a RapidCapture job command
    /// </summary>
    public static CreateBatchCatalogJobCommand ForRapidCapture(
        string? sessionId = null,
        IdentificationSystem? identificationSystem = null,
        string? countryCode = null)
    {
        // Name stays null here; the rapid-capture factory on the entity receives the session ID in
        // its place.
        return new CreateBatchCatalogJobCommand
        {
            Mode = CatalogMode.RapidCapture,
            SessionId = sessionId,
            IdentificationSystemHint = identificationSystem,
            CountryCodeHint = countryCode
        };
    }
}

// ============================================================================
// RESULT
// ============================================================================

public class CreateBatchCatalogJobResult
{
    public bool Success { get; set; }
    public Guid JobId { get; set; }
    public string? PublicId { get; set; }
    public BatchCatalogJobDto? Job { get; set; }
    public string? ErrorMessage { get; set; }

    // Quota exceeded with upgrade suggestion
    public bool QuotaExceeded { get; set; }
    /// <summary>
    /// Only QuotaExceededResult sets this, together with QuotaExceeded = true.
    /// </summary>
    public string? SuggestedUpgradeTier { get; set; }

    /// <summary>
    /// ErrorMessage stays null and QuotaExceeded stays false, so Success = true is the only flag
    /// that is set.
    /// </summary>
    public static CreateBatchCatalogJobResult Succeeded(Guid jobId, string publicId, BatchCatalogJobDto job)
    {
        return new CreateBatchCatalogJobResult
        {
            Success = true,
            JobId = jobId,
            PublicId = publicId,
            Job = job
        };
    }

    /// <summary>
    /// JobId stays Guid.Empty and QuotaExceeded stays false, which separates an ordinary failure
    /// from a quota failure with the same Success = false.
    /// </summary>
    public static CreateBatchCatalogJobResult Failed(string errorMessage)
    {
        return new CreateBatchCatalogJobResult
        {
            Success = false,
            ErrorMessage = errorMessage
        };
    }

    /// <summary>
    /// The error text is fixed, and only the suggested tier varies between calls.
    /// </summary>
    public static CreateBatchCatalogJobResult QuotaExceededResult(string suggestedTier)
    {
        return new CreateBatchCatalogJobResult
        {
            Success = false,
            QuotaExceeded = true,
            SuggestedUpgradeTier = suggestedTier,
            ErrorMessage = "You have reached your batch catalog job limit. Please upgrade to continue."
        };
    }
}

// ============================================================================
// HANDLER
// ============================================================================

public class CreateBatchCatalogJobCommandHandler : ICommandHandler<CreateBatchCatalogJobCommand, Result<BatchCatalogJobDto>>
{
    /// <summary>
    /// All four dependencies are injected, and the handler keeps no state between calls.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CreateBatchCatalogJobCommandHandler> _logger;

    public CreateBatchCatalogJobCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<CreateBatchCatalogJobCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// The method returns early with a Failure when context is missing, builds and saves the job
    /// otherwise, and maps the saved entity to a DTO.
    /// </summary>
    public async Task<Result<BatchCatalogJobDto>> HandleAsync(
        CreateBatchCatalogJobCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The tenant is checked before the user, and Guid.Empty counts as absent. With no
            // tenant, the user is never read and nothing is written.
            var organizationId = _tenantService.GetCurrentTenantId();
            if (organizationId == Guid.Empty)
            {
                return Result<BatchCatalogJobDto>.Failure("No organization context available");
            }

            var userId = _currentUserService.UserId;
            if (userId == Guid.Empty)
            {
                return Result<BatchCatalogJobDto>.Failure("No user context available");
            }

            // Create the job based on mode
            BatchCatalogJob job;

            // The mode picks the entity factory. Any other CatalogMode value throws, and the catch
            // below turns that into "An error occurred: Unsupported catalog mode: X".
            switch (command.Mode)
            {
                case CatalogMode.BatchUpload:
                    job = BatchCatalogJob.CreateBatchUpload(organizationId, command.Name, command.IdentificationSystemHint, command.CountryCodeHint);
                    break;

                case CatalogMode.RapidCapture:
                    job = BatchCatalogJob.CreateRapidCapture(organizationId, command.SessionId, command.IdentificationSystemHint, command.CountryCodeHint);
                    break;

                default:
                    throw new ArgumentException($"Unsupported catalog mode: {command.Mode}");
            }

            // The user Guid is stored in its default string form, five hyphen-separated hex
            // groups.
            job.CreatedBy = userId.ToString();

            // Save
            _context.BatchCatalogJobs.Add(job);
            // The job is added and saved before logging and mapping, so the log and the DTO
            // describe a persisted row. If cancellation or a database error occurs here, the catch
            // below returns a Failure instead of throwing.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created batch catalog job {JobId} for organization {OrganizationId} in {Mode} mode",
                job.Id, organizationId, command.Mode);

            // Map to DTO
            var dto = MapToDto(job);
            return Result<BatchCatalogJobDto>.Success(dto);
        }
        catch (Exception ex)
        {
            // This catches every exception type, including OperationCanceledException, logs it
            // with its stack, and puts the raw exception message into the failure text.
            _logger.LogError(ex, "Failed to create batch catalog job");
            return Result<BatchCatalogJobDto>.Failure($"An error occurred: {ex.Message}");
        }
    }

    /// <summary>
    /// This copies entity fields one to one. ProgressPercent and SuccessRate are not read from
    /// stored fields; the entity's Calculate methods compute them at mapping time.
    /// </summary>
    private static BatchCatalogJobDto MapToDto(BatchCatalogJob job)
    {
        return new BatchCatalogJobDto
        {
            Id = job.Id,
            PublicId = job.PublicId,
            OrganizationId = job.OrganizationId,
            Mode = job.Mode,
            Status = job.Status,
            Name = job.Name,
            TotalItems = job.TotalItems,
            ProcessedItems = job.ProcessedItems,
            FailedItems = job.FailedItems,
            PendingItems = job.PendingItems,
            ProgressPercent = job.CalculateProgress(),
            SuccessRate = job.CalculateSuccessRate(),
            CreatedAt = job.CreatedAt,
            StartedAt = job.StartedAt,
            CompletedAt = job.CompletedAt,
            TotalCost = job.TotalCost,
            IdentificationSystemHint = job.IdentificationSystemHint,
            CountryCodeHint = job.CountryCodeHint,
            ErrorMessage = job.ErrorMessage
        };
    }
}
