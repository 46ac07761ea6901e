/*
 * Creates or updates the traffic profile stored for one layout within the current tenant, and
 * copies every setting from the command onto it. The handler first resolves the tenant and then
 * confirms the layout belongs to that tenant. It then looks for a profile by layout and tenant,
 * and creates one if none is found. Each group of settings is applied through its own method on
 * the profile, and a single SaveChangesAsync call persists the insert and the updates together.
 * Every failure, whether expected or thrown, reaches the caller through the result object rather
 * than as an exception.
 */
using NorraTia.Application.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.TrafficProfiles;

/// <summary>
/// Command to create or update a traffic profile for a track layout.
/// Traffic profiles allow operators to configure realistic simulation patterns.
/// </summary>
public class SaveTrafficProfileCommand : ICommand<SaveTrafficProfileResult>
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }

    // Train configuration
    public int TypicalTrainCount { get; set; }
    public int FreightTrainCount { get; set; }
    public int PassengerTrainCount { get; set; }
    public int SwitcherCount { get; set; }
    /// <summary>
    /// These defaults of 20 and 25 cars apply only when a caller builds the command without setting
    /// them; the handler passes whatever values arrive straight to the profile and does not check
    /// them itself.
    /// </summary>
    public int TypicalTrainLengthCars { get; set; } = 20;
    public int MaxTrainLengthCars { get; set; } = 25;

    // Traffic types
    public bool HandlesIntermodal { get; set; } = true;
    public bool HandlesManifest { get; set; } = true;
    public bool HandlesBulkUnit { get; set; } = true;
    public bool HandlesAutorack { get; set; } = true;
    public bool HandlesTank { get; set; } = true;
    public bool HandlesPassenger { get; set; }
    public bool HandlesCommuter { get; set; }
    public bool HandlesLocal { get; set; } = true;

    // Capacity
    public int DailyCarCapacity { get; set; } = 100;
    public int DailyTrainCapacity { get; set; } = 10;
    public int YardCapacityCars { get; set; } = 50;
    public int IndustrySpotCount { get; set; } = 10;

    // Era
    public string PrimaryEra { get; set; } = "Modern";
    public int? EraStartYear { get; set; }
    public int? EraEndYear { get; set; }

    // Session scopes
    public int TrainsPerSession { get; set; } = 10;
    public int TypicalSessionMinutes { get; set; } = 180;

    // Network connection
    public bool ConnectToSharedNetwork { get; set; }
    /// <summary>
    /// Read only when ConnectToSharedNetwork is true; if it is null at that point, the handler
    /// leaves the profile's network connection as it was.
    /// </summary>
    public RailroadEra? SharedNetworkEra { get; set; }
}

/// <summary>
/// Result from saving a traffic profile
/// </summary>
public class SaveTrafficProfileResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Id and WasCreated keep their default values (Guid.Empty and false) whenever Success is
    /// false, because the failure paths never set them.
    /// </summary>
    public Guid Id { get; set; }
    public bool WasCreated { get; set; }
    public string? ErrorMessage { get; set; }
}

public class SaveTrafficProfileCommandHandler : ICommandHandler<SaveTrafficProfileCommand, SaveTrafficProfileResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<SaveTrafficProfileCommandHandler> _logger;

    public SaveTrafficProfileCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<SaveTrafficProfileCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<SaveTrafficProfileResult> HandleAsync(
        SaveTrafficProfileCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Without a tenant there is nothing to scope the layout and profile lookups to, so the
            // handler stops before it queries the database.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new SaveTrafficProfileResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Verify the layout exists and belongs to the user's organization
            var layout = await _context.Layouts
                .FirstOrDefaultAsync(l => l.Id == command.LayoutId && l.OrganizationId == tenantId.Value, cancellationToken);

            // The lookup filters on both the layout id and the tenant, so a layout owned by
            // another organization gets the same "Layout not found" answer as one that does not
            // exist.
            if (layout == null)
            {
                return new SaveTrafficProfileResult
                {
                    Success = false,
                    ErrorMessage = "Layout not found"
                };
            }

            // Check for existing profile
            var existingProfile = await _context.LayoutTrafficProfiles
                .FirstOrDefaultAsync(p => p.LayoutId == command.LayoutId && p.OrganizationId == tenantId.Value, cancellationToken);

            // wasCreated is captured before the null profile is replaced by a new one, so it still
            // tells the log message and the result whether this call inserted the row.
            var wasCreated = existingProfile == null;

            // After this block existingProfile is never null, which is why the next call uses the
            // null-forgiving operator.
            if (wasCreated)
            {
                // Create new profile
                existingProfile = LayoutTrafficProfile.Create(command.LayoutId, tenantId.Value);
                // AddAsync only starts tracking the new entity; nothing is written until
                // SaveChangesAsync further down, so the update calls that follow become part of
                // the same insert.
                await _context.LayoutTrafficProfiles.AddAsync(existingProfile, cancellationToken);
            }

            // Update profile configuration
            existingProfile!.UpdateTrainConfiguration(
                command.TypicalTrainCount,
                command.FreightTrainCount,
                command.PassengerTrainCount,
                command.SwitcherCount,
                command.TypicalTrainLengthCars,
                command.MaxTrainLengthCars);

            existingProfile.UpdateTrafficTypes(
                command.HandlesIntermodal,
                command.HandlesManifest,
                command.HandlesBulkUnit,
                command.HandlesAutorack,
                command.HandlesTank,
                command.HandlesPassenger,
                command.HandlesCommuter,
                command.HandlesLocal);

            existingProfile.UpdateCapacity(
                command.DailyCarCapacity,
                command.DailyTrainCapacity,
                command.YardCapacityCars,
                command.IndustrySpotCount);

            existingProfile.UpdateEra(
                command.PrimaryEra,
                command.EraStartYear,
                command.EraEndYear);

            existingProfile.UpdateSessionScope(command.TrainsPerSession, command.TypicalSessionMinutes);

            // Handle network connection
            if (command.ConnectToSharedNetwork && command.SharedNetworkEra.HasValue)
            {
                // Connecting needs both the flag and an era. A command with the flag set but no
                // era matches neither branch, so the profile's current connection state is left
                // untouched.
                existingProfile.ConnectToSharedNetwork(command.SharedNetworkEra.Value);
            }
            else if (!command.ConnectToSharedNetwork)
            {
                // ConnectToSharedNetwork defaults to false, so a command that never sets it
                // disconnects any existing shared-network link.
                existingProfile.DisconnectFromSharedNetwork();
            }

            // One save commits the new row (if any) together with all the setting changes; if it
            // throws, the catch block below turns the exception into a failure result.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "{Action} traffic profile {ProfileId} for layout {LayoutId}",
                wasCreated ? "Created" : "Updated",
                existingProfile.Id,
                command.LayoutId);

            return new SaveTrafficProfileResult
            {
                Success = true,
                Id = existingProfile.Id,
                WasCreated = wasCreated
            };
        }
        catch (Exception ex)
        {
            // Every exception, including an OperationCanceledException raised through the token,
            // is logged here and reduced to a generic message, so the caller never sees exception
            // details.
            _logger.LogError(ex, "Error saving traffic profile for layout {LayoutId}", command.LayoutId);
            return new SaveTrafficProfileResult
            {
                Success = false,
                ErrorMessage = "An error occurred while saving the traffic profile"
            };
        }
    }
}
