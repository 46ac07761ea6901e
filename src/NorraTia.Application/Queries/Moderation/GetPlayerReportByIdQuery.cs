using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Moderation;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Moderation;

/// <summary>
/// Query to get specific player report by ID with full tenant validation.
/// </summary>
public class GetPlayerReportByIdQuery : IQuery<PlayerReportDto>
{
    /// <summary>
    /// Player report ID to retrieve.
    /// </summary>
    public Guid ReportId { get; set; }

    /// <summary>
    /// Constructor for player report by ID query.
    /// </summary>
    /// <param name="reportId">Player report ID to retrieve</param>
    public GetPlayerReportByIdQuery(Guid reportId)
    {
        ReportId = reportId;
    }
}

/// <summary>
/// Handler for getting specific player report by ID with tenant isolation.
/// CRITICAL: All operations MUST include tenant validation via manual tenant filtering.
/// </summary>
public class GetPlayerReportByIdHandler : IQueryHandler<GetPlayerReportByIdQuery, PlayerReportDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetPlayerReportByIdHandler> _logger;

    public GetPlayerReportByIdHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        ITenantService tenantService,
        ILogger<GetPlayerReportByIdHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Never returns null: it returns the mapped report or throws.
    /// </summary>
    public async Task<PlayerReportDto> HandleAsync(GetPlayerReportByIdQuery query, CancellationToken cancellationToken = default)
    {
        Guid organizationId;

        try
        {
            organizationId = _tenantService.GetCurrentTenantId();
            // An empty tenant ID would match no real report, so it is rejected as unauthorized
            // instead of surfacing later as not found.
            if (organizationId == Guid.Empty)
            {
                _logger.LogWarning("No organization context available for player report query");
                throw new UnauthorizedAccessException("No organization context available");
            }

            // CRITICAL: Query with navigation properties for full player report, with tenant filtering
            var report = await _unitOfWork.PlayerReports.Query()
                .Include(pr => pr.Reporter)
                .Include(pr => pr.ReportedPlayer)
                .Include(pr => pr.AssignedToModerator)
                .Include(pr => pr.Reviewer)
                .FirstOrDefaultAsync(pr => pr.Id == query.ReportId &&
                                          pr.OrganizationId == organizationId &&
                                          pr.DeletedAt == null, cancellationToken);

            // A report from another organization, a deleted one and a missing ID all end here with
            // the same exception, so callers cannot tell whether the report exists elsewhere.
            if (report == null)
            {
                _logger.LogWarning("Player report not found or access denied: {ReportId}", query.ReportId);
                throw new KeyNotFoundException($"Player report with ID {query.ReportId} not found or access denied");
            }

            // All four navigation properties are loaded before mapping, so the DTO can read the
            // reporter, reported player, assigned moderator and reviewer; any that are unset on
            // the report stay null.
            return _mapper.Map<PlayerReportDto>(report);
        }
        catch (Exception ex)
        {
            // Every failure, including the unauthorized and not-found cases already logged as
            // warnings, is logged again here as an error before being rethrown unchanged.
            _logger.LogError(ex, "Error getting player report: {ReportId}", query.ReportId);
            throw;
        }
    }
}
