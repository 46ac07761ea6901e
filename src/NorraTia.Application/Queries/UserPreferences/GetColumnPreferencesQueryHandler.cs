using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Application.Queries.UserPreferences;

/// <summary>
/// Handler for getting column preferences for a user/page
/// </summary>
public class GetColumnPreferencesQueryHandler : IQueryHandler<GetColumnPreferencesQuery, IEnumerable<UserColumnPreferenceDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetColumnPreferencesQueryHandler> _logger;
    /// <summary>
    /// Initializes a new instance of the <see cref="GetColumnPreferencesQueryHandler"/> class.
    /// </summary>
    /// <param name="context">The application database context.</param>
    /// <param name="currentUserService">Current user service.</param>
    /// <param name="tenantService">Tenant service.</param>
    /// <param name="logger">The logger instance.</param>
    public GetColumnPreferencesQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITenantService tenantService,
        ILogger<GetColumnPreferencesQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _tenantService = tenantService;
        _logger = logger;
    }
    /// <summary>
    /// Handles the retrieval of user column preferences for a specific page asynchronously.
    /// </summary>
    /// <remarks>This method fetches user column preferences from the database, ordered by their default status
    /// and view name. If the user is not authenticated or the organization is not set, it returns an empty
    /// collection.</remarks>
    /// <param name="request">The request containing the target page for which column preferences are requested.</param>
    /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
    /// <returns>A task representing the asynchronous operation, containing a collection of user column preference data
    /// transfer objects.</returns>
    public async Task<IEnumerable<UserColumnPreferenceDto>> HandleAsync(
        GetColumnPreferencesQuery request,
        CancellationToken cancellationToken = default)
    {
        // Every failure, including malformed JSON in a stored row or a cancelled token, is logged
        // and turned into an empty list, so callers cannot tell an error apart from having no
        // saved views.
        try
        {
            var userId = _currentUserService.UserId;
            // An explicit tenant wins over the user's own organisation; only when CurrentTenantId
            // is null does the user's OrganizationId apply.
            var organizationId = _tenantService.CurrentTenantId ?? _currentUserService.OrganizationId;

            // Guid.Empty stands for an unauthenticated user or an unresolved organisation;
            // querying with it could only match rows keyed to the empty id.
            if (userId == Guid.Empty || organizationId == Guid.Empty)
            {
                _logger.LogWarning(
                    "Column preferences fetch failed: UserId={UserId}, OrgId={OrgId}, TenantId={TenantId}",
                    userId, organizationId, _tenantService.CurrentTenantId);
                return Enumerable.Empty<UserColumnPreferenceDto>();
            }
            // Rows are read without tracking, and soft-deleted rows (DeletedAt set) are excluded;
            // views must match the user, the organisation and the page together.
            var preferences = await _context.UserColumnPreferences
                .AsNoTracking()
                .Where(p =>
                    p.UserId == userId &&
                    p.OrganizationId == organizationId &&
                    p.TargetPage == request.TargetPage &&
                    p.DeletedAt == null)
                .OrderByDescending(p => p.IsDefault)
                .ThenBy(p => p.ViewName)
                .ToListAsync(cancellationToken);

            // Manual mapping from entity to DTO with JSON conversion
            var result = preferences.Select(p => new UserColumnPreferenceDto
            {
                Id = p.Id,
                UserId = p.UserId,
                OrganizationId = p.OrganizationId,
                ViewName = p.ViewName,
                ViewType = p.ViewType,
                TargetPage = p.TargetPage,
                ColumnSettings = JsonSerializer.Deserialize<Dictionary<string, bool>>(p.ColumnSettings) 
                    ?? new Dictionary<string, bool>(),
                ColumnOrder = JsonSerializer.Deserialize<List<string>>(p.ColumnOrder ?? "[]") 
                    ?? new List<string>(),
                IsDefault = p.IsDefault,
                CreatedAt = p.CreatedAt,
                UpdatedAt = p.UpdatedAt
            }).ToList();

            // Ordering puts the default view first (true sorts before false when descending), then
            // the rest alphabetically by ViewName, so callers can take the first item as the
            // default.
            _logger.LogInformation(
                "Retrieved {Count} column preferences for user {UserId}, page {TargetPage}",
                result.Count, userId, request.TargetPage);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving column preferences for page {TargetPage}", request.TargetPage);
            return Enumerable.Empty<UserColumnPreferenceDto>();
        }
    }
}
