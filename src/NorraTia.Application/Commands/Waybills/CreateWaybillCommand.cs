/*
 * Creates a new waybill for the caller's organization and gives it the next waybill number for the
 * current year. The handler checks that the layout and both industries exist for the current
 * tenant and are not soft-deleted. It builds the entity through Waybill.Create, applies the
 * optional details with the entity's setter methods and saves everything in one SaveChangesAsync
 * call. A commodity that does not suit the layout's era only adds a warning to the result.
 * Validation failures and exceptions are both returned as a CreateWaybillResult with Success
 * false.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Waybills;

/// <summary>
/// Command to create a new waybill
/// </summary>
public class CreateWaybillCommand : ICommand<CreateWaybillResult>
{
    /// <summary>
    /// The handler takes the organization from ITenantService, not from this property.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public Guid OriginIndustryId { get; set; }
    public Guid DestinationIndustryId { get; set; }
    public string Commodity { get; set; } = string.Empty;
    public string? CommodityCode { get; set; }
    public decimal? WeightTons { get; set; }
    public string? CarRequirements { get; set; }
    public WaybillPriority Priority { get; set; } = WaybillPriority.Standard;
    public string? RoutingInstructions { get; set; }
    public string? SpecialHandling { get; set; }
    public bool IsHazmat { get; set; }
    public string? HazmatClass { get; set; }
    /// <summary>
    /// Number of trips this waybill represents.
    /// 1 = single-trip, N = batched waybill.
    /// </summary>
    public int TripCount { get; set; } = 1;
    public string? Notes { get; set; }
    public Guid? SessionId { get; set; }
}

/// <summary>
/// Result of creating a waybill
/// </summary>
public class CreateWaybillResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    /// <summary>
    /// Filled only on success, in the WB-{year}-{sequence} form produced by
    /// GenerateWaybillNumberAsync.
    /// </summary>
    public string WaybillNumber { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Non-blocking notes gathered during creation. The handler adds at most one entry, the era
    /// warning, and the list stays empty when nothing was flagged.
    /// </summary>
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// Handler for creating a new waybill
/// </summary>
public class CreateWaybillCommandHandler : ICommandHandler<CreateWaybillCommand, CreateWaybillResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// Consulted only when the commodity is non-blank and the layout has a PrimaryEra.
    /// </summary>
    private readonly ICommodityEraValidator _commodityEraValidator;
    private readonly ILogger<CreateWaybillCommandHandler> _logger;

    public CreateWaybillCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ICommodityEraValidator commodityEraValidator,
        ILogger<CreateWaybillCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _commodityEraValidator = commodityEraValidator;
        _logger = logger;
    }

    public async Task<CreateWaybillResult> HandleAsync(CreateWaybillCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new CreateWaybillResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Validate layout exists and belongs to organization
            var layout = await _context.Layouts
                .FirstOrDefaultAsync(l => l.Id == command.LayoutId && l.OrganizationId == tenantId.Value && l.DeletedAt == null, cancellationToken);

            if (layout == null)
            {
                return new CreateWaybillResult
                {
                    Success = false,
                    ErrorMessage = "Layout not found"
                };
            }

            // Validate origin industry exists
            var originIndustry = await _context.LayoutIndustries
                .FirstOrDefaultAsync(i => i.Id == command.OriginIndustryId && i.OrganizationId == tenantId.Value && i.DeletedAt == null, cancellationToken);

            // Each industry is looked up on its own by id, tenant and deletion state.
            if (originIndustry == null)
            {
                return new CreateWaybillResult
                {
                    Success = false,
                    ErrorMessage = "Origin industry not found"
                };
            }

            // Validate destination industry exists
            var destinationIndustry = await _context.LayoutIndustries
                .FirstOrDefaultAsync(i => i.Id == command.DestinationIndustryId && i.OrganizationId == tenantId.Value && i.DeletedAt == null, cancellationToken);

            if (destinationIndustry == null)
            {
                return new CreateWaybillResult
                {
                    Success = false,
                    ErrorMessage = "Destination industry not found"
                };
            }

            // Generate waybill number
            var waybillNumber = await GenerateWaybillNumberAsync(tenantId.Value, cancellationToken);

            // Soft era check: warn (don't reject) if the commodity doesn't fit the layout's era.
            // Layouts with no PrimaryEra skip the check entirely and produce no warning.
            var warnings = new List<string>();
            if (!string.IsNullOrWhiteSpace(command.Commodity) && layout.PrimaryEra.HasValue)
            {
                var eraWarning = await _commodityEraValidator.ValidateAsync(
                    command.Commodity,
                    layout.PrimaryEra.Value,
                    cancellationToken);
                // A null or empty string from the validator means no warning is added.
                if (!string.IsNullOrEmpty(eraWarning))
                {
                    warnings.Add(eraWarning);
                }
            }

            // Create waybill
            var waybill = Waybill.Create(
                tenantId.Value,
                command.LayoutId,
                waybillNumber,
                command.OriginIndustryId,
                command.DestinationIndustryId,
                command.Commodity,
                command.Priority,
                _currentUserService.UserId.ToString()
            );

            // Set optional details
            waybill.SetCommodityDetails(command.CommodityCode, command.WeightTons, command.CarRequirements);
            // These setters run unconditionally, even when the optional values are null or
            // IsHazmat is false. Notes and SessionId below are applied only when present.
            waybill.SetHazmatInfo(command.IsHazmat, command.HazmatClass);
            waybill.SetRoutingInstructions(command.RoutingInstructions, command.SpecialHandling);
            // Only batched waybills need an explicit trip count.
            if (command.TripCount > 1)
            {
                // A TripCount of 1, zero or a negative number never reaches SetTripCount, so the
                // entity keeps its own default.
                waybill.SetTripCount(command.TripCount);
            }

            // Null or empty notes are skipped. Whitespace-only notes are still stored, because
            // this check is IsNullOrEmpty and not IsNullOrWhiteSpace.
            if (!string.IsNullOrEmpty(command.Notes))
            {
                waybill.UpdateNotes(command.Notes);
            }

            if (command.SessionId.HasValue)
            {
                waybill.AssociateWithSession(command.SessionId.Value);
            }

            // The number, the entity and the warnings are all ready before this insert, and
            // nothing is written until SaveChangesAsync.
            _context.Waybills.Add(waybill);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Created waybill {WaybillNumber} for layout {LayoutId}",
                waybillNumber, command.LayoutId);

            return new CreateWaybillResult
            {
                Success = true,
                Id = waybill.Id,
                WaybillNumber = waybillNumber,
                Warnings = warnings
            };
        }
        catch (Exception ex)
        {
            // There is no separate InvalidOperationException branch here, unlike the assign and
            // complete handlers. Errors from Create or the setters are therefore also logged and
            // reported with this generic message.
            _logger.LogError(ex, "Error creating waybill for layout {LayoutId}", command.LayoutId);
            return new CreateWaybillResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the waybill"
            };
        }
    }

    /// <summary>
    /// Returns the next number for the organization within the current UTC year. It takes the
    /// highest existing number with this year's prefix, strips the prefix, parses the remainder and
    /// adds one. For example, if the latest is WB-{year}-00041, the remainder 00041 parses to 41
    /// and the result is WB-{year}-00042. If there is no match for the year, or the remainder does
    /// not parse, the sequence starts at 1, giving WB-{year}-00001.
    /// </summary>
    private async Task<string> GenerateWaybillNumberAsync(Guid organizationId, CancellationToken cancellationToken)
    {
        // Format: WB-{YEAR}-{SEQUENCE}
        // e.g., WB-2025-00001
        var currentYear = DateTime.UtcNow.Year;
        var prefix = $"WB-{currentYear}-";

        // The query does not filter on DeletedAt, so soft-deleted waybills still count toward the
        // highest number. Descending string order finds the highest sequence because the D5 format
        // pads every number to the same five-digit width.
        var lastWaybill = await _context.Waybills
            .Where(w => w.OrganizationId == organizationId && w.WaybillNumber.StartsWith(prefix))
            .OrderByDescending(w => w.WaybillNumber)
            .FirstOrDefaultAsync(cancellationToken);

        var sequence = 1;
        if (lastWaybill != null)
        {
            var lastNumber = lastWaybill.WaybillNumber.Replace(prefix, "");
            if (int.TryParse(lastNumber, out var parsed))
            {
                sequence = parsed + 1;
            }
        }

        // D5 zero-pads the sequence to at least five digits, so 42 becomes 00042.
        return $"{prefix}{sequence:D5}";
    }
}
