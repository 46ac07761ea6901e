/*
 * Stores a page's filter state as JSON for one user in one organization. It reuses the
 * UserColumnPreferences table and marks these rows with ViewType "pageFilter". The organization
 * comes from the tenant service and falls back to the current user's organization when the tenant
 * id is null. After checking the ids and the page key, it finds the non-deleted row for user,
 * organization and page. An existing row gets its settings replaced, otherwise a new default row
 * is added. Errors are logged and returned as a failed Result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.UserPreferences;

public class SavePageFilterCommand : ICommand<Result<bool>>
{
    public string PageKey { get; set; } = string.Empty;
    /// <summary>
    /// Stored as given, without parsing; if the caller sets nothing, "{}" is saved.
    /// </summary>
    public string FilterStateJson { get; set; } = "{}";
}

public class SavePageFilterCommandHandler : ICommandHandler<SavePageFilterCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITenantService _tenantService;
    private readonly ILogger<SavePageFilterCommandHandler> _logger;

    public SavePageFilterCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITenantService tenantService,
        ILogger<SavePageFilterCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<bool>> HandleAsync(SavePageFilterCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var userId = _currentUserService.UserId;
            // For example, a null tenant id with a user organization id of X uses X.
            var organizationId = _tenantService.CurrentTenantId ?? _currentUserService.OrganizationId;

            // An empty Guid for either id stops the save before any query.
            if (userId == Guid.Empty || organizationId == Guid.Empty)
            {
                return Result<bool>.Failure("User or organization not found");
            }

            // A key of only spaces, such as "  ", is rejected like an empty one.
            if (string.IsNullOrWhiteSpace(command.PageKey))
            {
                return Result<bool>.Failure("Page key is required");
            }

            // The "pageFilter" view type keeps these rows apart from other column preference rows
            // for the same page.
            var preference = await _context.UserColumnPreferences
                .FirstOrDefaultAsync(p => p.UserId == userId
                                       && p.OrganizationId == organizationId
                                       && p.TargetPage == command.PageKey
                                       && p.ViewType == "pageFilter"
                                       && p.DeletedAt == null, cancellationToken);

            if (preference != null)
            {
                // The whole stored JSON is overwritten, not merged.
                preference.ColumnSettings = command.FilterStateJson;
                preference.UpdatedAt = DateTime.UtcNow;
            }
            else
            {
                // ColumnOrder gets an empty JSON array, and UpdatedAt is left unset on creation.
                var newPreference = new UserColumnPreference
                {
                    UserId = userId,
                    OrganizationId = organizationId,
                    ViewName = "Saved Filters",
                    ViewType = "pageFilter",
                    TargetPage = command.PageKey,
                    ColumnSettings = command.FilterStateJson,
                    ColumnOrder = "[]",
                    IsDefault = true,
                    CreatedAt = DateTime.UtcNow
                };
                await _context.UserColumnPreferences.AddAsync(newPreference, cancellationToken);
            }

            await _context.SaveChangesAsync(cancellationToken);
            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            // Logs the page key, since the ids may not have been resolved when the exception was
            // thrown.
            _logger.LogError(ex, "Error saving page filter for {PageKey}", command.PageKey);
            return Result<bool>.Failure("Failed to save filter state");
        }
    }
}
