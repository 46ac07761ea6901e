/*
 * Creates or updates one saved table-column view for the current user and organization on a given
 * page. The command carries the view's name, type, page, column-visibility map and column order.
 * The handler resolves the user and organization, then either loads the existing row by Id and
 * checks that it belongs to them, or builds a new row. In both cases it stores the two column
 * collections as JSON text. If the view is marked default, the other defaults for that user,
 * organization and page are cleared, and everything is written in one SaveChangesAsync call before
 * the row is mapped back to a DTO.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace NorraTia.Application.Commands.UserPreferences;

/// <summary>
/// Id picks the handler's path: null inserts a new row and a value updates that row. ColumnSettings
/// and ColumnOrder are stored on the entity as JSON strings, not as collections.
/// </summary>
public class SaveColumnPreferenceCommand : ICommand<Result<UserColumnPreferenceDto>>
{
    public Guid? Id { get; set; } // Null for new, ID for update
    public string ViewName { get; set; } = string.Empty;
    public string ViewType { get; set; } = "custom";
    public string TargetPage { get; set; } = string.Empty; // e.g., "at-risk-vehicles"
    public Dictionary<string, bool> ColumnSettings { get; set; } = new(); // Column visibility
    public List<string> ColumnOrder { get; set; } = new(); // Column rendering order
    public bool IsDefault { get; set; } = false;
}

/// <summary>
/// All work happens in HandleAsync, which reports every outcome through Result, including ownership
/// errors and exceptions, instead of throwing.
/// </summary>
public class SaveColumnPreferenceCommandHandler : ICommandHandler<SaveColumnPreferenceCommand, Result<UserColumnPreferenceDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITenantService _tenantService;
    private readonly ILogger<SaveColumnPreferenceCommandHandler> _logger;

    public SaveColumnPreferenceCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITenantService tenantService,
        ILogger<SaveColumnPreferenceCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<UserColumnPreferenceDto>> HandleAsync(
        SaveColumnPreferenceCommand request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var userId = _currentUserService.UserId;
            // Use TenantService.CurrentTenantId when set.
            // Falls back to CurrentUserService.OrganizationId otherwise.
            var organizationId = _tenantService.CurrentTenantId ?? _currentUserService.OrganizationId;

            // Prevent saving when identity cannot be resolved - empty GUIDs would violate tenant isolation
            if (userId == Guid.Empty || organizationId == Guid.Empty)
            {
                // The raw tenant id is logged next to the resolved organization id, so the log
                // shows whether the fallback to the user's organization was used.
                _logger.LogWarning(
                    "Column preference save failed: UserId={UserId}, OrgId={OrgId}, TenantId={TenantId}",
                    userId, organizationId, _tenantService.CurrentTenantId);
                return Result<UserColumnPreferenceDto>.Failure("User or organization not found");
            }

            // Check if updating existing preference
            UserColumnPreference? preference;

            // The lookup skips soft-deleted rows, so an Id that points at a row with DeletedAt set
            // gets "Preference not found".
            if (request.Id.HasValue)
            {
                // Update existing
                preference = await _context.UserColumnPreferences
                    .FirstOrDefaultAsync(
                        p => p.Id == request.Id.Value && p.DeletedAt == null,
                        cancellationToken);

                if (preference == null)
                {
                    return Result<UserColumnPreferenceDto>.Failure("Preference not found");
                }

                // Verify ownership
                if (preference.UserId != userId || preference.OrganizationId != organizationId)
                {
                    // A row that exists but belongs to another user or organization gets a
                    // distinct "Unauthorized" failure, and nothing is changed or saved.
                    return Result<UserColumnPreferenceDto>.Failure("Unauthorized");
                }

                // Update fields
                preference.ViewName = request.ViewName;
                preference.ViewType = request.ViewType;
                // Each save replaces the stored text completely; for example, a map with "vin"
                // true and "mileage" false is stored as {"vin":true,"mileage":false}.
                preference.ColumnSettings = JsonSerializer.Serialize(request.ColumnSettings);
                preference.ColumnOrder = JsonSerializer.Serialize(request.ColumnOrder);
                preference.IsDefault = request.IsDefault;
                // Only the update path sets UpdatedAt; the create path sets CreatedAt and leaves
                // UpdatedAt unset.
                preference.UpdatedAt = DateTime.UtcNow;
            }
            else
            {
                // Create new
                preference = new UserColumnPreference
                {
                    UserId = userId,
                    OrganizationId = organizationId,
                    ViewName = request.ViewName,
                    ViewType = request.ViewType,
                    TargetPage = request.TargetPage,
                    ColumnSettings = JsonSerializer.Serialize(request.ColumnSettings),
                    ColumnOrder = JsonSerializer.Serialize(request.ColumnOrder),
                    IsDefault = request.IsDefault,
                    CreatedAt = DateTime.UtcNow
                };

                // AddAsync only starts tracking the new entity; nothing reaches the database until
                // the SaveChangesAsync call below.
                await _context.UserColumnPreferences.AddAsync(preference, cancellationToken);
            }

            // If setting as default, clear other defaults for same user/page
            if (request.IsDefault)
            {
                // The query runs before SaveChangesAsync, so it reads only rows already in the
                // database, and the Id check leaves the row being saved out of the list.
                var otherDefaults = await _context.UserColumnPreferences
                    .Where(p =>
                        p.UserId == userId &&
                        p.OrganizationId == organizationId &&
                        p.TargetPage == request.TargetPage &&
                        p.IsDefault &&
                        p.Id != preference.Id &&
                        p.DeletedAt == null)
                    .ToListAsync(cancellationToken);

                // The loaded rows are tracked, so these flag changes are written by the same
                // SaveChangesAsync call as the main row.
                foreach (var other in otherDefaults)
                {
                    other.IsDefault = false;
                    other.UpdatedAt = DateTime.UtcNow;
                }
            }

            // The insert or update and any cleared defaults go to the database in this single
            // call.
            await _context.SaveChangesAsync(cancellationToken);

            // Map to DTO
            var dto = new UserColumnPreferenceDto
            {
                Id = preference.Id,
                UserId = preference.UserId,
                OrganizationId = preference.OrganizationId,
                ViewName = preference.ViewName,
                ViewType = preference.ViewType,
                TargetPage = preference.TargetPage,
                ColumnSettings = JsonSerializer.Deserialize<Dictionary<string, bool>>(preference.ColumnSettings) ?? new(),
                ColumnOrder = JsonSerializer.Deserialize<List<string>>(preference.ColumnOrder) ?? new(),
                IsDefault = preference.IsDefault,
                CreatedAt = preference.CreatedAt,
                UpdatedAt = preference.UpdatedAt
            };

            _logger.LogInformation(
                "Saved column preference {PreferenceId} for user {UserId}, view {ViewName}, page {TargetPage}",
                preference.Id, userId, request.ViewName, request.TargetPage);

            // Before this point the DTO takes its fields from the saved entity and turns the JSON
            // text back into collections; stored text of JSON null becomes an empty map or list.
            return Result<UserColumnPreferenceDto>.Success(dto);
        }
        catch (Exception ex)
        {
            // This catch takes any exception, including database, JSON and cancellation errors,
            // logs it, and returns one generic failure message.
            _logger.LogError(ex, "Error saving column preference for user");
            return Result<UserColumnPreferenceDto>.Failure("Failed to save column preference");
        }
    }
}
