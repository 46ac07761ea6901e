/*
 * Creates a layout for the organization taken from the tenant service, then seeds a default
 * division and subdivision under it. HandleAsync checks in this order: tenant presence, the plan's
 * layout limit, then the name. It then builds the Layout through its factory and update methods
 * and saves it before seeding. Seeding runs in its own try block with separate saves, so a seeding
 * failure is only logged and the result still reports success. Any other exception is caught and
 * returned as a generic failure result instead of propagating.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Layouts;

/// <summary>
/// Handler for creating new layouts with multi-tenant support and subscription limit checks
/// </summary>
public class CreateLayoutCommandHandler : ICommandHandler<CreateLayoutCommand, CreateLayoutResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ISubscriptionService _subscriptionService;
    private readonly ILogger<CreateLayoutCommandHandler> _logger;

    public CreateLayoutCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ISubscriptionService subscriptionService,
        ILogger<CreateLayoutCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _subscriptionService = subscriptionService;
        _logger = logger;
    }

    public async Task<CreateLayoutResult> HandleAsync(CreateLayoutCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Get current organization from tenant context (JWT token)
            var tenantId = _tenantService.CurrentTenantId;
            // With no tenant, nothing is counted, built or written, and the subscription service
            // is not called.
            if (!tenantId.HasValue)
            {
                return new CreateLayoutResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            _logger.LogInformation(
                "Creating layout '{LayoutName}' for organization {OrganizationId}",
                command.Name, tenantId.Value);

            // Check subscription limits for layouts
            var planFeatures = await _subscriptionService.GetPlanFeaturesAsync(tenantId.Value, cancellationToken);
            // A MaxLayouts of zero or less skips the count entirely, so such a plan sets no limit
            // here.
            if (planFeatures.MaxLayouts > 0)
            {
                // Count existing layouts for this organization
                var layoutCount = await _context.Layouts
                    .Where(l => l.OrganizationId == tenantId.Value)
                    .CountAsync(cancellationToken);

                // Uses >= because the new layout would add one. Example: MaxLayouts 3 with 3
                // existing rows gives 3 >= 3 and is refused; 2 existing rows passes.
                if (layoutCount >= planFeatures.MaxLayouts)
                {
                    _logger.LogWarning(
                        "Organization {OrganizationId} has reached layout limit ({MaxLayouts})",
                        tenantId.Value, planFeatures.MaxLayouts);

                    return new CreateLayoutResult
                    {
                        Success = false,
                        ErrorMessage = $"Your plan allows {planFeatures.MaxLayouts} layout(s). Please upgrade to create more layouts."
                    };
                }
            }

            // Validate command
            if (string.IsNullOrWhiteSpace(command.Name))
            {
                // Reached only after the tenant and limit checks, which already queried the
                // subscription service and possibly the database.
                return new CreateLayoutResult
                {
                    Success = false,
                    ErrorMessage = "Layout name is required"
                };
            }

            // Create the layout
            var layout = Layout.Create(
                organizationId: tenantId.Value,
                name: command.Name,
                scale: command.Scale,
                status: command.Status,
                description: command.Description,
                primaryEra: command.PrimaryEra,
                isFreelanced: command.IsFreelanced);

            // Set dimensions if provided
            if (command.LengthFeet.HasValue && command.WidthFeet.HasValue)
            {
                // LayoutDimensions.Create receives nullable length and width even though both are
                // known to have values here. HeightFeet and Levels may still be null.
                var dimensions = LayoutDimensions.Create(
                    command.LengthFeet,
                    command.WidthFeet,
                    command.HeightFeet,
                    command.Shape,
                    command.Levels);

                layout.UpdateDimensions(dimensions);
            }

            // Set additional details
            layout.UpdateDetails(
                name: command.Name,
                description: command.Description,
                scale: command.Scale,
                theme: command.Theme,
                location: command.Location);

            // Configure operations
            if (command.SupportsOperations)
            {
                // SupportsOperations is passed as a literal true because this branch runs only
                // when the flag is set. A false flag skips this call, the technology flags and
                // virtual operations.
                layout.ConfigureForOperations(
                    supportsOperations: true,
                    maxTrains: command.MaxTrains,
                    maxOperators: command.MaxOperators,
                    sessionDuration: command.SessionDuration,
                    complexityLevel: command.ComplexityLevel);

                // Update technology settings
                layout.UpdateOperationsTechnology(
                    hasDCC: command.HasDCC,
                    hasJMRI: command.HasJMRI,
                    hasRFIDReaders: command.HasRFIDReaders,
                    hasCameras: command.HasCameras,
                    hasSignalSystem: command.HasSignalSystem);

                // Configure virtual operations
                if (command.AllowVirtualOperations)
                {
                    // AllowRemoteControl is passed only here, so it has no effect unless
                    // AllowVirtualOperations is also true.
                    layout.EnableVirtualOperations(command.AllowRemoteControl);
                }
            }

            // Add features using AddFeatures method
            if (command.Features != null && command.Features.Any())
            {
                // The list is copied to an array for AddFeatures. A null or empty list skips the
                // call.
                layout.AddFeatures(command.Features.ToArray());
            }

            // Handle privacy settings
            if (command.IsPublic)
            {
                layout.MakePublic();
            }

            // Track plan
            if (!string.IsNullOrWhiteSpace(command.TrackPlan))
            {
                // A null, empty or whitespace-only track plan is skipped.
                layout.UpdateTrackPlan(command.TrackPlan);
            }

            // Save to database
            await _context.Layouts.AddAsync(layout, cancellationToken);
            // This save commits the layout on its own, so the seeding below cannot undo it. If
            // this save throws, the outer catch returns a failure and no seeding runs.
            await _context.SaveChangesAsync(cancellationToken);

            // Seed a default division and subdivision for the new layout.
            // The layout is already saved, so a failure here is only logged.
            try
            {
                // The division is tied to the new layout's Id and the tenant's organization.
                var defaultDivision = RailroadDivision.Create(
                    tenantId.Value,
                    layout.Id,
                    "Main Division");

                await _context.RailroadDivisions.AddAsync(defaultDivision, cancellationToken);
                // Saved separately from the subdivision, so if the subdivision step fails, the
                // division stays stored without one.
                await _context.SaveChangesAsync(cancellationToken);

                var defaultSubdivision = RailroadSubdivision.Create(
                    organizationId: tenantId.Value,
                    divisionId: defaultDivision.Id,
                    name: "Main Subdivision");
                await _context.RailroadSubdivisions.AddAsync(defaultSubdivision, cancellationToken);
                await _context.SaveChangesAsync(cancellationToken);

                _logger.LogInformation(
                    "Seeded default division/subdivision for layout {LayoutId}", layout.Id);
            }
            catch (Exception seedEx)
            {
                // After a seeding failure the method still goes on to log success and return
                // Success = true with the layout's Id.
                _logger.LogWarning(seedEx,
                    "Failed to seed default division/subdivision for layout {LayoutId} — layout was created successfully",
                    layout.Id);
            }

            _logger.LogInformation(
                "Successfully created layout {LayoutId} '{LayoutName}' for organization {OrganizationId}",
                layout.Id, layout.Name, tenantId.Value);

            // Return success
            return new CreateLayoutResult
            {
                Success = true,
                Id = layout.Id,
                Name = layout.Name
            };
        }
        catch (Exception ex)
        {
            // Reads the tenant id from the service again because the local tenantId is scoped to
            // the try block. It may be null if the failure came before the tenant check mattered.
            _logger.LogError(
                ex,
                "Error creating layout for organization {OrganizationId}",
                _tenantService.CurrentTenantId);

            // The exception text is not returned to the caller; only the log carries it.
            return new CreateLayoutResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the layout"
            };
        }
    }
}
