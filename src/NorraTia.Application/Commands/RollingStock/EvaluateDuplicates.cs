/*
 * Runs duplicate detection for one rolling stock item and reshapes the service's answer into a
 * parent id plus a list of duplicate ids. A tenant context must be present. Any exception is
 * logged and turned into a failed Result.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

public class EvaluateDuplicatesCommand : ICommand<Result<DuplicateGroupResult>>
{
    public Guid RollingStockId { get; set; }
}

public class DuplicateGroupResult
{
    public Guid ParentId { get; set; }
    public List<Guid> DuplicateIds { get; set; } = new();
    /// <summary>
    /// Counts the parent plus its duplicates, so two duplicate ids give a GroupSize of 3.
    /// </summary>
    public int GroupSize => DuplicateIds.Count + 1;
    public bool WasGrouped { get; set; }
}

public class EvaluateDuplicatesHandler : ICommandHandler<EvaluateDuplicatesCommand, Result<DuplicateGroupResult>>
{
    private readonly IDuplicateDetectionService _duplicateDetectionService;
    private readonly ITenantService _tenantService;
    private readonly ILogger<EvaluateDuplicatesHandler> _logger;

    public EvaluateDuplicatesHandler(
        IDuplicateDetectionService duplicateDetectionService,
        ITenantService tenantService,
        ILogger<EvaluateDuplicatesHandler> logger)
    {
        _duplicateDetectionService = duplicateDetectionService;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<DuplicateGroupResult>> HandleAsync(EvaluateDuplicatesCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // The tenant id is only checked for presence here; it is not passed to the service.
            if (!_tenantService.CurrentTenantId.HasValue)
                return Result<DuplicateGroupResult>.Failure("No organization context");

            var detection = await _duplicateDetectionService.EvaluateAsync(command.RollingStockId, cancellationToken);
            // The parent is filtered out of the member list. WasGrouped also needs more than one
            // member, so a group containing only the item itself reports false. For example,
            // members [P, A, B] with parent P give DuplicateIds [A, B], GroupSize 3 and WasGrouped
            // true.
            return Result<DuplicateGroupResult>.Success(new DuplicateGroupResult
            {
                ParentId = detection.ParentItemId,
                DuplicateIds = detection.MemberItemIds.Where(id => id != detection.ParentItemId).ToList(),
                WasGrouped = detection.HasGroup && detection.MemberItemIds.Count > 1,
            });
        }
        catch (Exception ex)
        {
            // Errors are logged with the item id, and the caller gets a fixed failure message.
            _logger.LogError(ex, "Error evaluating duplicates for {ItemId}", command.RollingStockId);
            return Result<DuplicateGroupResult>.Failure("Failed to evaluate duplicates");
        }
    }
}
