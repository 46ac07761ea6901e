/*
 * Builds one page of the current organization's player reports for moderators. HandleAsync starts
 * from the reports that belong to the tenant and are not soft-deleted, with reporter, reported
 * player, assigned moderator and reviewer loaded. It narrows them with each filter the query sets,
 * then orders and pages them, and only then runs the database call. AutoMapper turns the entities
 * into PlayerReportDto, and any exception is logged and rethrown.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Moderation;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using AutoMapper;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Moderation;

/// <summary>
/// Handler for GetModerationQueueQuery
/// </summary>
public class GetModerationQueueHandler : IQueryHandler<GetModerationQueueQuery, List<PlayerReportDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetModerationQueueHandler> _logger;

    public GetModerationQueueHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        ITenantService tenantService,
        ILogger<GetModerationQueueHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Get moderation queue with filtering and pagination
    /// </summary>
    public async Task<List<PlayerReportDto>> HandleAsync(
        GetModerationQueueQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _tenantService.GetCurrentTenantId();

            // With no tenant the handler returns an empty list instead of throwing, so callers see
            // the same result as an empty queue; only the warning tells them apart.
            if (organizationId == Guid.Empty)
            {
                _logger.LogWarning("No organization context available for moderation queue query");
                return new List<PlayerReportDto>();
            }

            // Nothing reaches the database until ToListAsync; each step below only adds to this
            // IQueryable, and the Include calls load the four related people alongside each
            // report.
            var reportsQuery = _unitOfWork.PlayerReports.Query()
                .Include(pr => pr.Reporter)
                .Include(pr => pr.ReportedPlayer)
                .Include(pr => pr.AssignedToModerator)
                .Include(pr => pr.Reviewer)
                .Where(pr => pr.OrganizationId == organizationId && pr.DeletedAt == null);

            // Apply filters
            if (query.Status.HasValue)
            {
                reportsQuery = reportsQuery.Where(pr => pr.Status == query.Status.Value);
            }

            // Priority must match the text exactly, and an empty string counts as no filter.
            if (!string.IsNullOrEmpty(query.Priority))
            {
                reportsQuery = reportsQuery.Where(pr => pr.Priority == query.Priority);
            }

            if (query.Severity.HasValue)
            {
                reportsQuery = reportsQuery.Where(pr => pr.Severity == query.Severity.Value);
            }

            if (query.Category.HasValue)
            {
                reportsQuery = reportsQuery.Where(pr => pr.Category == query.Category.Value);
            }

            // IsAssigned and AssignedToModeratorId combine with AND like every other filter, so
            // IsAssigned false together with a moderator id matches no rows.
            if (query.IsAssigned.HasValue)
            {
                if (query.IsAssigned.Value)
                {
                    reportsQuery = reportsQuery.Where(pr => pr.AssignedToModeratorId != null);
                }
                else
                {
                    reportsQuery = reportsQuery.Where(pr => pr.AssignedToModeratorId == null);
                }
            }

            if (query.AssignedToModeratorId.HasValue)
            {
                reportsQuery = reportsQuery.Where(pr => pr.AssignedToModeratorId == query.AssignedToModeratorId.Value);
            }

            // Both date bounds are inclusive and are compared against SubmittedAt as given, with
            // no time-zone conversion.
            if (query.FromDate.HasValue)
            {
                reportsQuery = reportsQuery.Where(pr => pr.SubmittedAt >= query.FromDate.Value);
            }

            if (query.ToDate.HasValue)
            {
                reportsQuery = reportsQuery.Where(pr => pr.SubmittedAt <= query.ToDate.Value);
            }

            // Apply sorting
            reportsQuery = query.SortBy?.ToLower() switch
            {
                "newest" => reportsQuery.OrderByDescending(pr => pr.SubmittedAt),
                "oldest" => reportsQuery.OrderBy(pr => pr.SubmittedAt),
                // Priority is text (SetPriority's Critical, High, Normal, Low), so it is ranked
                // rather than sorted alphabetically.
                "priority" => reportsQuery.OrderByDescending(pr => pr.Priority == "Critical" ? 3 : pr.Priority == "High" ? 2 : pr.Priority == "Normal" ? 1 : 0).ThenByDescending(pr => pr.SubmittedAt),
                "severity" => reportsQuery.OrderByDescending(pr => pr.Severity).ThenByDescending(pr => pr.SubmittedAt),
                _ => reportsQuery.OrderByDescending(pr => pr.SubmittedAt)
            };

            // Apply pagination
            if (query.Page > 0 && query.PageSize > 0)
            {
                // Paging runs after the sort, so pages follow the chosen order; SortBy is
                // lowercased first, and null or an unknown value sorts newest first. Page is
                // 1-based: Page 3 with PageSize 20 skips 40 rows and takes rows 41 to 60. If Page
                // or PageSize is zero or negative, every matching report is returned.
                reportsQuery = reportsQuery
                    .Skip((query.Page - 1) * query.PageSize)
                    .Take(query.PageSize);
            }

            var reports = await reportsQuery.ToListAsync(cancellationToken);

            var dtos = _mapper.Map<List<PlayerReportDto>>(reports);

            // Count is the size of this page, not the total number of matching reports.
            _logger.LogInformation(
                "Moderation queue retrieved: {Count} reports (Page {Page}, PageSize {PageSize})",
                dtos.Count, query.Page, query.PageSize);

            return dtos;
        }
        catch (Exception ex)
        {
            // The exception is logged and rethrown with its original stack; cancellation from the
            // token also passes through here and is logged as an error.
            _logger.LogError(ex, "Error retrieving moderation queue");
            throw;
        }
    }
}
