/*
 * Returns one page of non-deleted custom training programs, newest first, together with summary
 * counts. The handler applies an optional status filter and counts the filtered set before paging.
 * It then resolves creator display names with a single lookup for the page and maps each program
 * to a CustomProgramDto. The draft and published totals come from separate counts that ignore the
 * filter.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

public class GetCustomProgramsQuery : IQuery<CustomProgramsDto>
{
    /// <summary>
    /// "Draft", "Published" and "Archived" filter by status; any other value, including "All",
    /// applies no status filter.
    /// </summary>
    public string Filter { get; set; } = "All";
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class CustomProgramsDto
{
    public List<CustomProgramDto> Programs { get; set; } = new();
    public int TotalCount { get; set; }
    public int DraftCount { get; set; }
    public int PublishedCount { get; set; }
}

public class CustomProgramDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string CreatedByName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Difficulty { get; set; } = string.Empty;
    public int EstimatedMinutes { get; set; }
    public int PassingScorePercent { get; set; }
    public int ModuleCount { get; set; }
    public int QuestionCount { get; set; }
    public int EnrollmentCount { get; set; }
    public int CompletionCount { get; set; }
    public bool IsPublished { get; set; }
    public DateTime? PublishedAt { get; set; }
    public string? Tags { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class GetCustomProgramsQueryHandler : IQueryHandler<GetCustomProgramsQuery, CustomProgramsDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetCustomProgramsQueryHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<CustomProgramsDto> HandleAsync(GetCustomProgramsQuery query, CancellationToken ct = default)
    {
        var userId = _currentUserService.UserId;
        // An anonymous caller gets an empty result with zero counts instead of an error.
        if (userId == Guid.Empty)
        {
            return new CustomProgramsDto();
        }

        var baseQuery = _context.CustomTrainingPrograms
            .Where(p => p.DeletedAt == null);

        // Apply filter
        if (query.Filter == "Draft")
            baseQuery = baseQuery.Where(p => p.Status == "Draft");
        else if (query.Filter == "Published")
            baseQuery = baseQuery.Where(p => p.Status == "Published");
        else if (query.Filter == "Archived")
            baseQuery = baseQuery.Where(p => p.Status == "Archived");

        // The count is taken before Skip and Take, so it reports every match for the filter rather
        // than the page size.
        var totalCount = await baseQuery.CountAsync(ct);

        // With Page 1 nothing is skipped; with Page 3 and PageSize 20, rows 41 to 60 are returned.
        var programs = await baseQuery
            .OrderByDescending(p => p.CreatedAt)
            .Skip((query.Page - 1) * query.PageSize)
            .Take(query.PageSize)
            .ToListAsync(ct);

        // Load creator names
        var creatorIds = programs.Select(p => p.CreatedByUserId).Distinct().ToList();
        // A single query fetches names for just this page's creators. The name falls back from
        // DisplayName to UserName and then to "Unknown".
        var creatorNames = await _context.Users
            .Where(u => creatorIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName ?? u.UserName ?? "Unknown", ct);

        // Map to DTOs (Status and Difficulty are already strings, no .ToString() needed)
        var programDtos = programs.Select(p => new CustomProgramDto
        {
            Id = p.Id,
            Name = p.Name,
            Description = p.Description,
            CreatedByName = creatorNames.GetValueOrDefault(p.CreatedByUserId, "Unknown"),
            Status = p.Status,
            Difficulty = p.Difficulty,
            EstimatedMinutes = p.EstimatedMinutes,
            PassingScorePercent = p.PassingScorePercent,
            ModuleCount = p.ModuleCount,
            QuestionCount = p.QuestionCount,
            EnrollmentCount = p.EnrollmentCount,
            CompletionCount = p.CompletionCount,
            IsPublished = p.IsPublished,
            PublishedAt = p.PublishedAt,
            Tags = p.Tags,
            CreatedAt = p.CreatedAt
        }).ToList();

        // Summary counts
        var draftCount = await _context.CustomTrainingPrograms
            .CountAsync(p => p.DeletedAt == null && p.Status == "Draft", ct);
        var publishedCount = await _context.CustomTrainingPrograms
            .CountAsync(p => p.DeletedAt == null && p.Status == "Published", ct);

        return new CustomProgramsDto
        {
            Programs = programDtos,
            TotalCount = totalCount,
            DraftCount = draftCount,
            PublishedCount = publishedCount
        };
    }
}
