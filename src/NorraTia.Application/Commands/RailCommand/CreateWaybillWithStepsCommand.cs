/*
 * Creates a waybill together with its ordered steps for one layout and returns a result object
 * instead of throwing. The handler checks the tenant, that steps exist, the layout, every
 * referenced industry and the optional car card in turn, returning at the first failure. It then
 * sorts the steps, copies step 1's route onto the waybill, numbers the waybill through
 * GenerateWaybillNumberAsync, and adds the waybill and its renumbered steps. All of these are
 * saved in one SaveChangesAsync. Any exception along the way is logged and turned into a generic
 * failure result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class CreateWaybillWithStepsCommand : ICommand<CreateWaybillWithStepsResult>
{
    public Guid LayoutId { get; set; }
    public Guid? CarCardId { get; set; }
    public WaybillPriority Priority { get; set; } = WaybillPriority.Normal;
    public string? Notes { get; set; }
    /// <summary>
    /// Steps may arrive in any order; their StepNumber values are used only for sorting and are
    /// replaced by 1 to n when stored.
    /// </summary>
    public List<WaybillStepDto> Steps { get; set; } = new();
}

public class CreateWaybillWithStepsResult
{
    /// <summary>
    /// On every failure path only ErrorMessage is set, so WaybillId stays Guid.Empty and StepCount
    /// stays 0.
    /// </summary>
    public bool Success { get; set; }
    public Guid WaybillId { get; set; }
    public string WaybillNumber { get; set; } = string.Empty;
    public int StepCount { get; set; }
    public string? ErrorMessage { get; set; }
}

public class CreateWaybillWithStepsCommandHandler : ICommandHandler<CreateWaybillWithStepsCommand, CreateWaybillWithStepsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CreateWaybillWithStepsCommandHandler> _logger;

    public CreateWaybillWithStepsCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<CreateWaybillWithStepsCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<CreateWaybillWithStepsResult> HandleAsync(
        CreateWaybillWithStepsCommand command,
        CancellationToken cancellationToken = default)
    {
        // Nothing is written before the final SaveChangesAsync, so a failed check or an exception
        // leaves no partial waybill in the database.
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new CreateWaybillWithStepsResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            if (command.Steps == null || command.Steps.Count == 0)
            {
                return new CreateWaybillWithStepsResult
                {
                    Success = false,
                    ErrorMessage = "Waybill must have at least one step"
                };
            }

            // Verify layout
            var layout = await _context.Layouts
                .FirstOrDefaultAsync(l => l.Id == command.LayoutId && l.OrganizationId == tenantId.Value && l.DeletedAt == null, cancellationToken);

            if (layout == null)
            {
                return new CreateWaybillWithStepsResult
                {
                    Success = false,
                    ErrorMessage = "Layout not found"
                };
            }

            // Verify all industry references belong to this layout/org.
            // Collect every industry id the steps reference and check each one resolves.
            var industryIds = command.Steps
                .SelectMany(s => new Guid?[] { s.OriginIndustryId, s.DestinationIndustryId })
                .Where(id => id.HasValue)
                .Select(id => id!.Value)
                .Distinct()
                .ToList();

            // Steps that name no industries skip this query. Ids repeated across steps are already
            // merged, so missing.Count counts distinct industries. Example: steps A to B and B to
            // C give three ids to check.
            if (industryIds.Count > 0)
            {
                var foundIndustryIds = await _context.LayoutIndustries
                    .Where(i => industryIds.Contains(i.Id)
                                && i.OrganizationId == tenantId.Value
                                && i.LayoutId == command.LayoutId
                                && i.DeletedAt == null)
                    .Select(i => i.Id)
                    .ToListAsync(cancellationToken);

                // An id counts as missing when it is unknown, soft-deleted, in another
                // organization or on another layout; the message reports only how many.
                var missing = industryIds.Except(foundIndustryIds).ToList();
                if (missing.Count > 0)
                {
                    return new CreateWaybillWithStepsResult
                    {
                        Success = false,
                        ErrorMessage = $"One or more industries do not belong to this layout ({missing.Count} missing)"
                    };
                }
            }

            // Verify car card if provided
            if (command.CarCardId.HasValue)
            {
                // The car card must be on the same layout and organization and must not be
                // soft-deleted.
                var carCard = await _context.CarCards
                    .AnyAsync(c => c.Id == command.CarCardId.Value && c.OrganizationId == tenantId.Value && c.LayoutId == command.LayoutId && c.DeletedAt == null, cancellationToken);

                if (!carCard)
                {
                    return new CreateWaybillWithStepsResult
                    {
                        Success = false,
                        ErrorMessage = "Car card not found on this layout"
                    };
                }
            }

            // Normalize step order — the waybill's scalar route columns mirror step 1, so order by the
            // stepNumber the client supplied.
            var orderedSteps = command.Steps.OrderBy(s => s.StepNumber <= 0 ? int.MaxValue : s.StepNumber).ToList();

            // Steps numbered zero or below sort after all others, and OrderBy is stable, so ties
            // keep the order sent. Example: numbers 2, 0, 1 sort to 1, 2, 0 and are stored as
            // steps 1, 2 and 3. The check below therefore applies to the step that sorts first,
            // which the earlier empty-list check guarantees exists.
            var firstStep = orderedSteps[0];
            if (firstStep.OriginIndustryId is null || firstStep.DestinationIndustryId is null)
            {
                return new CreateWaybillWithStepsResult
                {
                    Success = false,
                    ErrorMessage = "Step 1 must have both an origin and a destination industry"
                };
            }

            // Generate waybill number
            var waybillNumber = await GenerateWaybillNumberAsync(tenantId.Value, cancellationToken);

            // The user id is stored as text on the waybill and on each step.
            var userId = _currentUserService.UserId.ToString();

            // Create the waybill — aggregate route columns mirror step 1.
            var waybill = Domain.Entities.Waybill.Create(
                organizationId: tenantId.Value,
                layoutId: command.LayoutId,
                waybillNumber: waybillNumber,
                originIndustryId: firstStep.OriginIndustryId.Value,
                destinationIndustryId: firstStep.DestinationIndustryId.Value,
                commodity: firstStep.Commodity ?? string.Empty,
                priority: command.Priority,
                createdBy: userId);

            // Notes that are empty or whitespace-only are not stored.
            if (!string.IsNullOrWhiteSpace(command.Notes))
            {
                waybill.UpdateNotes(command.Notes);
            }

            // Attach car card before adding steps
            if (command.CarCardId.HasValue)
            {
                waybill.AttachToCarCard(command.CarCardId.Value);
            }

            // Add to context FIRST (before entity methods that might trigger lazy loading)
            _context.Waybills.Add(waybill);

            // Create steps
            for (int i = 0; i < orderedSteps.Count; i++)
            {
                var stepDto = orderedSteps[i];
                // Each step gets its position after sorting as its StepNumber, so gaps or
                // duplicates in the client numbering disappear.
                var step = WaybillStep.Create(
                    organizationId: tenantId.Value,
                    waybillId: waybill.Id,
                    stepNumber: i + 1,
                    originIndustryId: stepDto.OriginIndustryId,
                    destinationIndustryId: stepDto.DestinationIndustryId,
                    commodity: stepDto.Commodity,
                    isLoaded: stepDto.IsLoaded,
                    loadedWeight: stepDto.LoadedWeight,
                    routeVia: stepDto.RouteVia,
                    specialInstructions: stepDto.SpecialInstructions,
                    createdBy: userId);

                // Use AddStep to add to navigation collection (fixes context tracking)
                waybill.AddStep(step);
                // The step is both attached to the waybill's collection and added to the set
                // directly.
                _context.WaybillSteps.Add(step);
            }

            // This runs after all steps are attached. The StepCount logged and returned is read
            // from the waybill after this call.
            waybill.SyncStepCountAndClamp();

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created multi-step waybill {WaybillNumber} ({StepCount} steps) for layout {LayoutId}",
                waybillNumber, waybill.StepCount, command.LayoutId);

            return new CreateWaybillWithStepsResult
            {
                Success = true,
                WaybillId = waybill.Id,
                WaybillNumber = waybillNumber,
                StepCount = waybill.StepCount
            };
        }
        catch (Exception ex)
        {
            // The exception detail goes only to the log; the caller sees a fixed message.
            _logger.LogError(ex, "Error creating multi-step waybill for layout {LayoutId}", command.LayoutId);
            return new CreateWaybillWithStepsResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the waybill"
            };
        }
    }

    /// <summary>
    /// Numbers waybills per organization and UTC year as a prefix followed by a zero-padded
    /// counter. The latest number is found by string order, which matches numeric order while all
    /// counters have the same width. Example: if the latest number ends in 00041, the part after
    /// the prefix parses to 41 and the result ends in 00042. With no earlier waybill that year, or
    /// with a suffix that does not parse, the counter starts at 1.
    /// </summary>
    private async Task<string> GenerateWaybillNumberAsync(Guid organizationId, CancellationToken cancellationToken)
    {
        var year = DateTime.UtcNow.Year;
        var prefix = $"WB-{year}-";

        var lastWaybill = await _context.Waybills
            .Where(w => w.OrganizationId == organizationId && w.WaybillNumber.StartsWith(prefix))
            .OrderByDescending(w => w.WaybillNumber)
            .FirstOrDefaultAsync(cancellationToken);

        int nextNumber = 1;
        if (lastWaybill != null)
        {
            var numberPart = lastWaybill.WaybillNumber.Replace(prefix, "");
            if (int.TryParse(numberPart, out int lastNum))
            {
                nextNumber = lastNum + 1;
            }
        }

        // D5 pads to at least five digits; counters above 99999 print wider.
        return $"{prefix}{nextNumber:D5}";
    }
}
