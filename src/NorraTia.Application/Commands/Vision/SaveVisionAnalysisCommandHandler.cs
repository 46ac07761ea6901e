/*
 * Persists one vision analysis attempt as a VisionAnalysisLog. The log is built through
 * VisionAnalysisLog.Create from the organization, prompt, provider and model. The remaining
 * command fields are then copied onto it, and it is added to the context and saved in a single
 * SaveChangesAsync call. Any exception, whether from creation or saving, is logged and turned into
 * a failed result carrying its message instead of propagating.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using Microsoft.Extensions.Logging;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Vision;

public class SaveVisionAnalysisCommandHandler : ICommandHandler<SaveVisionAnalysisCommand, SaveVisionAnalysisResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<SaveVisionAnalysisCommandHandler> _logger;

    public SaveVisionAnalysisCommandHandler(
        IApplicationDbContext context,
        ILogger<SaveVisionAnalysisCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<SaveVisionAnalysisResult> HandleAsync(SaveVisionAnalysisCommand command, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Saving vision analysis result for Photo {PhotoId}, Org {OrgId}", command.PhotoId, command.OrganizationId);

            var analysisLog = VisionAnalysisLog.Create(
                organizationId: command.OrganizationId,
                prompt: command.Prompt,
                provider: command.Provider,
                model: command.Model
            );

            // Photo link, outcome, response, token count, cost and timing are assigned after
            // Create rather than passed to it. RollingStockId may be null when the photo is not
            // tied to an item.
            analysisLog.PhotoId = command.PhotoId;
            analysisLog.RollingStockId = command.RollingStockId;
            analysisLog.Success = command.Success;
            analysisLog.Response = command.Response;
            analysisLog.ErrorMessage = command.ErrorMessage;
            analysisLog.TokensConsumed = command.TokensConsumed;
            analysisLog.CostInCents = command.CostInCents;
            analysisLog.ProcessingTimeMs = command.ProcessingTimeMs;

            _context.VisionAnalysisLogs.Add(analysisLog);
            await _context.SaveChangesAsync(cancellationToken);

            // The Id is read after saving, and this same value is returned as AnalysisLogId.
            _logger.LogInformation("Successfully saved vision analysis log {LogId} for Photo {PhotoId}", analysisLog.Id, command.PhotoId);

            return new SaveVisionAnalysisResult
            {
                Success = true,
                AnalysisLogId = analysisLog.Id
            };
        }
        catch (Exception ex)
        {
            // Cancellation also ends up here and is reported as an ordinary failure.
            _logger.LogError(ex, "Failed to save vision analysis for Photo {PhotoId}, Org {OrgId}", command.PhotoId, command.OrganizationId);
            return new SaveVisionAnalysisResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
