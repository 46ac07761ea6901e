/*
 * Handles a replacement list of steps for one waybill of the current tenant. The handler reads the
 * waybill with all its stored steps in one tracked query and validates the submission against that
 * waybill's layout. It then edits, adds and soft-deletes steps on the loaded aggregate, so a
 * single SaveChangesAsync commits them together. Validation failures return before any step is
 * changed. Any exception is logged and returned as an unsuccessful result with a fixed message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class UpdateWaybillStepsCommand : ICommand<UpdateWaybillStepsResult>
{
    public Guid WaybillId { get; set; }
    public List<WaybillStepDto> Steps { get; set; } = new();
}

public class UpdateWaybillStepsResult
{
    public bool Success { get; set; }
    public int StepCount { get; set; }
    /// <summary>
    /// Both counts are read from the waybill after it recomputes them, not from the submission.
    /// </summary>
    public int CurrentStepNumber { get; set; }
    public string? ErrorMessage { get; set; }
}

// NOTE: The handler reconciles the submitted steps against the persisted steps
// instead of adding blindly.
public class UpdateWaybillStepsCommandHandler : ICommandHandler<UpdateWaybillStepsCommand, UpdateWaybillStepsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<UpdateWaybillStepsCommandHandler> _logger;

    public UpdateWaybillStepsCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<UpdateWaybillStepsCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    // NOTE: Steps are numbered in submitted order, industry ids are validated against the
    // waybill's layout, existing steps are diffed by id and soft-deleted when omitted,
    // unmatched entries are created fresh, step count (and a now out-of-range current
    // step) is recomputed, and an empty payload is rejected.
    public async Task<UpdateWaybillStepsResult> HandleAsync(UpdateWaybillStepsCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new UpdateWaybillStepsResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            if (command.Steps == null || command.Steps.Count == 0)
            {
                return new UpdateWaybillStepsResult { Success = false, ErrorMessage = "Waybill must have at least one step" };
            }

            // 1. Fetch waybill with its steps
            var waybill = await _context.Waybills
                .Include(w => w.Steps)
                .FirstOrDefaultAsync(w => w.Id == command.WaybillId && w.OrganizationId == tenantId.Value && w.DeletedAt == null, cancellationToken);

            if (waybill == null)
            {
                return new UpdateWaybillStepsResult { Success = false, ErrorMessage = "Waybill not found" };
            }

            // 2. Order by submitted step number; unnumbered steps go last
            var orderedSteps = command.Steps
                .OrderBy(s => s.StepNumber <= 0 ? int.MaxValue : s.StepNumber)
                .ToList();

            // 3. Industry ownership validation
            var industryIds = command.Steps
                .SelectMany(s => new[] { s.OriginIndustryId, s.DestinationIndustryId })
                .Where(id => id.HasValue)
                .Select(id => id!.Value)
                .Distinct()
                .ToList();

            // Industry ids come from both the origin and the destination of every step, with
            // duplicates removed; a submission with no industries skips the query.
            if (industryIds.Count > 0)
            {
                // A match needs the same tenant, the waybill's layout and no soft delete; an id
                // failing any of these counts as missing.
                var existingIndustryIds = await _context.LayoutIndustries
                    .Where(i => industryIds.Contains(i.Id)
                        && i.OrganizationId == tenantId.Value
                        && i.LayoutId == waybill.LayoutId
                        && i.DeletedAt == null)
                    .Select(i => i.Id)
                    .ToListAsync(cancellationToken);

                var missingIndustryIds = industryIds.Except(existingIndustryIds).ToList();
                // Only the number of missing ids is reported, and the update is refused before any
                // step is touched.
                if (missingIndustryIds.Count > 0)
                {
                    return new UpdateWaybillStepsResult
                    {
                        Success = false,
                        ErrorMessage = $"One or more industries do not belong to this layout ({missingIndustryIds.Count} missing)"
                    };
                }
            }

            // 4. Index existing (non-deleted) steps by id
            var existingById = waybill.Steps
                .Where(s => s.DeletedAt == null)
                .ToDictionary(s => s.Id);

            // Holds the ids of stored steps that were matched, which drives the soft-delete pass
            // below.
            var retainedIds = new HashSet<Guid>();
            // The user id's string form is recorded as the actor on both created and soft-deleted
            // steps.
            var actorName = _currentUserService.UserId.ToString();

            for (var index = 0; index < orderedSteps.Count; index++)
            {
                var dto = orderedSteps[index];
                // Numbers come from position in the sorted list, not from the submitted values:
                // submitted numbers 3, 0, 1 sort to 1, 3, 0 and are saved as 1, 2, 3. OrderBy is
                // stable, so several unnumbered steps keep their submitted order.
                var stepNumber = index + 1;

                // An empty id, or an id that is not a live step of this waybill, takes the create
                // branch, so a stale or foreign id yields a new step rather than an error.
                if (dto.Id != Guid.Empty && existingById.TryGetValue(dto.Id, out var existingStep))
                {
                    // Update matched step in place
                    existingStep.SetStepNumber(stepNumber);
                    existingStep.UpdateRouting(dto.OriginIndustryId, dto.DestinationIndustryId, dto.Commodity, dto.IsLoaded);
                    existingStep.UpdateDetails(dto.LoadedWeight, dto.RouteVia, dto.SpecialInstructions);
                    retainedIds.Add(existingStep.Id);
                }
                else
                {
                    // Create unmatched step (Id == Guid.Empty or stale id) and add to the aggregate
                    var newStep = WaybillStep.Create(
                        tenantId.Value,
                        waybill.Id,
                        stepNumber,
                        dto.OriginIndustryId,
                        dto.DestinationIndustryId,
                        dto.Commodity,
                        dto.IsLoaded,
                        dto.LoadedWeight,
                        dto.RouteVia,
                        dto.SpecialInstructions,
                        actorName);

                    // Added to the waybill's collection as well as the DbSet, so the loaded
                    // aggregate already holds it when its step count is recomputed.
                    waybill.Steps.Add(newStep);
                    _context.WaybillSteps.Add(newStep);
                }
            }

            // 5. Soft-delete existing steps omitted from the submitted list
            foreach (var (existingId, existingStep) in existingById)
            {
                // Example: stored live steps A, B and C, with a submission of A plus one step with
                // an empty id, leave A updated, B and C soft-deleted and one new step added.
                if (!retainedIds.Contains(existingId))
                {
                    existingStep.Delete(actorName);
                }
            }

            // 6. Recompute step count and clamp CurrentStepNumber
            waybill.SyncStepCountAndClamp();

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Updated steps on waybill {WaybillId}: {StepCount} live steps (current = {CurrentStep})",
                command.WaybillId, waybill.StepCount, waybill.CurrentStepNumber);

            return new UpdateWaybillStepsResult
            {
                Success = true,
                StepCount = waybill.StepCount,
                CurrentStepNumber = waybill.CurrentStepNumber
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating steps for waybill {WaybillId}", command.WaybillId);
            return new UpdateWaybillStepsResult { Success = false, ErrorMessage = "An error occurred while updating waybill steps" };
        }
    }
}
