/*
 * Builds a filtered, paged list of survey responses, newest first, and labels NPS and CSAT scores
 * with a category. Each optional filter that is set narrows the query further, so all of them must
 * match together. The total is counted after filtering but before paging. Errors are logged, and
 * the caller gets an unsuccessful result with a fixed message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Feedback;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

public class GetSurveyResponsesQuery : IQuery<GetSurveyResponsesResult>
{
    public Guid? OrganizationId { get; set; }
    public bool IncludeAllOrganizations { get; set; }
    public string? SurveyType { get; set; }
    public string? TriggerContext { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public bool IncludeDismissed { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

public class GetSurveyResponsesResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public List<SurveyResponseDto> Responses { get; set; } = new();
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
    public int CurrentPage { get; set; }
}

public class GetSurveyResponsesQueryHandler : IQueryHandler<GetSurveyResponsesQuery, GetSurveyResponsesResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetSurveyResponsesQueryHandler> _logger;

    public GetSurveyResponsesQueryHandler(
        IApplicationDbContext context,
        ILogger<GetSurveyResponsesQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<GetSurveyResponsesResult> HandleAsync(GetSurveyResponsesQuery query, CancellationToken cancellationToken)
    {
        try
        {
            // IgnoreQueryFilters drops the context's global filters, so rows those filters would
            // hide are included. The explicit DeletedAt check still removes soft-deleted rows in
            // both branches.
            var surveysQuery = query.IncludeAllOrganizations
                ? _context.SurveyResponses.IgnoreQueryFilters().AsNoTracking().Where(r => r.DeletedAt == null)
                : _context.SurveyResponses.AsNoTracking().Where(r => r.DeletedAt == null);

            // Apply filters
            if (query.OrganizationId.HasValue)
                surveysQuery = surveysQuery.Where(r => r.OrganizationId == query.OrganizationId);

            // An empty string is treated like null here, so the filter is skipped.
            if (!string.IsNullOrEmpty(query.SurveyType))
                surveysQuery = surveysQuery.Where(r => r.SurveyType == query.SurveyType);

            if (!string.IsNullOrEmpty(query.TriggerContext))
                surveysQuery = surveysQuery.Where(r => r.TriggerContext == query.TriggerContext);

            if (query.FromDate.HasValue)
                surveysQuery = surveysQuery.Where(r => r.CreatedAt >= query.FromDate.Value);

            // Both date bounds are inclusive. A ToDate at midnight leaves out responses created
            // later that same day.
            if (query.ToDate.HasValue)
                surveysQuery = surveysQuery.Where(r => r.CreatedAt <= query.ToDate.Value);

            // Dismissed responses are left out unless the caller asks for them.
            if (!query.IncludeDismissed)
                surveysQuery = surveysQuery.Where(r => !r.WasDismissed);

            var totalCount = await surveysQuery.CountAsync(cancellationToken);
            // For example, 101 matches with PageSize 50 gives 2.02, which rounds up to 3 pages.
            // Zero matches gives 0 pages.
            var totalPages = (int)Math.Ceiling(totalCount / (double)query.PageSize);

            // Page 1 skips nothing, and Page 3 with PageSize 50 skips 100 rows. NPS scores of 9 or
            // more are Promoter, 7 to 8 are Passive, and anything lower is Detractor. CSAT scores
            // of 4 or more are Satisfied, 3 is Neutral, and anything lower is Dissatisfied. Every
            // other survey type gets null for both labels.
            var responses = await surveysQuery
                .OrderByDescending(r => r.CreatedAt)
                .Skip((query.Page - 1) * query.PageSize)
                .Take(query.PageSize)
                .Select(r => new SurveyResponseDto
                {
                    Id = r.Id,
                    UserId = r.UserId,
                    SurveyType = r.SurveyType,
                    TriggerContext = r.TriggerContext,
                    Score = r.Score,
                    Verbatim = r.Verbatim,
                    PageUrl = r.PageUrl,
                    FeatureUsed = r.FeatureUsed,
                    WasDismissed = r.WasDismissed,
                    CreatedAt = r.CreatedAt,
                    NpsCategory = r.SurveyType == "nps" 
                        ? (r.Score >= 9 ? "Promoter" : r.Score >= 7 ? "Passive" : "Detractor") 
                        : null,
                    CsatCategory = r.SurveyType == "csat" 
                        ? (r.Score >= 4 ? "Satisfied" : r.Score == 3 ? "Neutral" : "Dissatisfied") 
                        : null
                })
                .ToListAsync(cancellationToken);

            // CurrentPage repeats the requested page even when it is past TotalPages, in which
            // case Responses is empty.
            return new GetSurveyResponsesResult
            {
                IsSuccess = true,
                Responses = responses,
                TotalCount = totalCount,
                TotalPages = totalPages,
                CurrentPage = query.Page
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting survey responses");
            // The exception detail goes only to the log. Here the counts stay 0 and Responses
            // stays empty.
            return new GetSurveyResponsesResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while fetching survey responses"
            };
        }
    }
}
