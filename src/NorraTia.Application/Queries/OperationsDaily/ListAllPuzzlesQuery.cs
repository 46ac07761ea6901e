/*
 * Builds a filtered, paged admin listing of daily puzzles with their attempt statistics. Each
 * optional filter narrows the query only when it is set. The result is sorted newest puzzle date
 * first, one page is cut out, and the rows are projected into DTOs within the same query,
 * including the success-rate calculation.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.OperationsDaily;

/// <summary>
/// Query to list all puzzles (admin only)
/// </summary>
public class ListAllPuzzlesQuery : IQuery<List<PuzzleAdminDto>>
{
    public bool? IsActive { get; set; }
    public string? PuzzleType { get; set; }
    public int? DifficultyLevel { get; set; }
    /// <summary>
    /// Defaults to true, so puzzles dated after today are listed unless the caller turns this off.
    /// </summary>
    public bool IncludeFuture { get; set; } = true;
    /// <summary>
    /// Page is 1-based, so page 1 starts at the first row.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

/// <summary>
/// DTO for puzzle in admin view
/// </summary>
public class PuzzleAdminDto
{
    public Guid Id { get; set; }
    public DateTime PuzzleDate { get; set; }
    public int PuzzleNumber { get; set; }
    public string PuzzleType { get; set; } = string.Empty;
    public int DifficultyLevel { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int OptimalMoves { get; set; }
    public int TargetTimeSeconds { get; set; }
    public int BasePoints { get; set; }
    public bool IsActive { get; set; }
    public DateTime AvailableFrom { get; set; }
    public DateTime ExpiresAt { get; set; }
    
    // Stats
    public int TotalAttempts { get; set; }
    public int SuccessfulCompletions { get; set; }
    /// <summary>
    /// Computed in the projection as completions over attempts times 100, with a decimal cast so 30
    /// of 120 gives 25 rather than 0 from integer division; it is 0 when TotalAttempts is 0.
    /// </summary>
    public decimal SuccessRate { get; set; }
    public decimal? AverageCompletionTime { get; set; }
    
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Filled from CreatedAt when the stored UpdatedAt is null, so a puzzle that was never updated
    /// reports its creation time.
    /// </summary>
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Handler for ListAllPuzzlesQuery
/// </summary>
public class ListAllPuzzlesQueryHandler : IQueryHandler<ListAllPuzzlesQuery, List<PuzzleAdminDto>>
{
    private readonly IApplicationDbContext _context;

    public ListAllPuzzlesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<PuzzleAdminDto>> HandleAsync(ListAllPuzzlesQuery query, CancellationToken cancellationToken)
    {
        var puzzles = _context.OperationsDailies.AsQueryable();

        if (query.IsActive.HasValue)
        {
            puzzles = puzzles.Where(p => p.IsActive == query.IsActive.Value);
        }

        if (!string.IsNullOrWhiteSpace(query.PuzzleType))
        {
            puzzles = puzzles.Where(p => p.PuzzleType == query.PuzzleType);
        }

        if (query.DifficultyLevel.HasValue)
        {
            puzzles = puzzles.Where(p => p.DifficultyLevel == query.DifficultyLevel.Value);
        }

        if (!query.IncludeFuture)
        {
            // The cutoff is midnight UTC of the current day, so a puzzle dated today is kept only
            // if its PuzzleDate has no later time part.
            var today = DateTime.UtcNow.Date;
            puzzles = puzzles.Where(p => p.PuzzleDate <= today);
        }

        // Order by date descending (recent first)
        puzzles = puzzles.OrderByDescending(p => p.PuzzleDate);

        // Pagination
        var skip = (query.Page - 1) * query.PageSize;
        // Sorting comes before Skip and Take so each page is a fixed slice of the date order; for
        // example, Page 3 with PageSize 50 skips 100 rows and returns rows 101 to 150.
        puzzles = puzzles.Skip(skip).Take(query.PageSize);

        // Nothing runs against the database until ToListAsync; every filter, the sort, the paging
        // and this projection are sent together.
        return await puzzles
            .Select(p => new PuzzleAdminDto
            {
                Id = p.Id,
                PuzzleDate = p.PuzzleDate,
                PuzzleNumber = p.PuzzleNumber,
                PuzzleType = p.PuzzleType,
                DifficultyLevel = p.DifficultyLevel,
                Title = p.Title,
                Description = p.Description,
                OptimalMoves = p.OptimalMoves,
                TargetTimeSeconds = p.TargetTimeSeconds,
                BasePoints = p.BasePoints,
                IsActive = p.IsActive,
                AvailableFrom = p.AvailableFrom,
                ExpiresAt = p.ExpiresAt,
                TotalAttempts = p.TotalAttempts,
                SuccessfulCompletions = p.SuccessfulCompletions,
                SuccessRate = p.TotalAttempts > 0 
                    ? (decimal)p.SuccessfulCompletions / p.TotalAttempts * 100 
                    : 0,
                AverageCompletionTime = p.AverageCompletionTime,
                CreatedAt = p.CreatedAt,
                UpdatedAt = p.UpdatedAt ?? p.CreatedAt
            })
            .ToListAsync(cancellationToken);
    }
}
