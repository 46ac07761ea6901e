/*
 * Loads the current user's streak wager state in one call: the single active wager, up to five
 * resolved wagers, and lifetime totals for won wagers. The handler runs four separate queries
 * against StreakWagers, each filtered to the user and to rows with no DeletedAt, then converts
 * entities through MapToDto. Any exception from the queries or the mapping is logged and turned
 * into a result with Success false, so callers check Success rather than catch.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.OperationsDaily;

/// <summary>
/// Query to get active streak wager and history for current user
/// </summary>
public class GetActiveStreakWagerQuery : IQuery<GetActiveStreakWagerResult>
{
    /// <summary>
    /// The query carries no input; the handler takes the user from ICurrentUserService.
    /// </summary>
    public GetActiveStreakWagerQuery() { }
}

/// <summary>
/// On failure only Success and ErrorMessage are set: ActiveWager stays null, RecentWagers stays the
/// empty list from its initializer, and both totals stay zero.
/// </summary>
public class GetActiveStreakWagerResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public StreakWagerDto? ActiveWager { get; set; }
    public List<StreakWagerDto> RecentWagers { get; set; } = new();
    public int TotalWagersWon { get; set; }
    public int TotalBonusXpEarned { get; set; }
}

public class StreakWagerDto
{
    public Guid Id { get; set; }
    public int WagerDays { get; set; }
    public int BonusXp { get; set; }
    public int StreakAtWagerTime { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    /// <summary>
    /// Holds the enum member name produced by ToString, such as "Active" or "Won", not its numeric
    /// value.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// This and ProgressPercent are read from the entity's properties of the same name at mapping
    /// time, not computed here.
    /// </summary>
    public int DaysRemaining { get; set; }
    public int ProgressPercent { get; set; }
    public DateTime? ResolvedAt { get; set; }
}

public class GetActiveStreakWagerQueryHandler : IQueryHandler<GetActiveStreakWagerQuery, GetActiveStreakWagerResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<GetActiveStreakWagerQueryHandler> _logger;

    public GetActiveStreakWagerQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        ILogger<GetActiveStreakWagerQueryHandler> logger)
    {
        _context = context;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<GetActiveStreakWagerResult> HandleAsync(
        GetActiveStreakWagerQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // All four queries share this id. The history query excludes Active wagers and orders
            // by ResolvedAt descending before Take(5), so it returns the most recently resolved
            // ones.
            var userId = _currentUser.UserId;

            // Get active wager
            var activeWager = await _context.StreakWagers
                .FirstOrDefaultAsync(w => w.UserId == userId &&
                    w.Status == StreakWagerStatus.Active &&
                    w.DeletedAt == null,
                    cancellationToken);

            // Get recent wager history (last 5)
            var recentWagers = await _context.StreakWagers
                .Where(w => w.UserId == userId &&
                    w.Status != StreakWagerStatus.Active &&
                    w.DeletedAt == null)
                .OrderByDescending(w => w.ResolvedAt)
                .Take(5)
                .ToListAsync(cancellationToken);

            // Get win/loss stats
            var totalWon = await _context.StreakWagers
                .CountAsync(w => w.UserId == userId &&
                    w.Status == StreakWagerStatus.Won &&
                    w.DeletedAt == null,
                    cancellationToken);

            // Uses the same filter as the count above, so bonus XP comes only from Won wagers
            // across the user's whole history, not just the five recent ones. For example, two won
            // wagers of 50 and 100 BonusXp give TotalWagersWon 2 and TotalBonusXpEarned 150.
            var totalBonusXpEarned = await _context.StreakWagers
                .Where(w => w.UserId == userId &&
                    w.Status == StreakWagerStatus.Won &&
                    w.DeletedAt == null)
                .SumAsync(w => w.BonusXp, cancellationToken);

            // Map to DTOs
            StreakWagerDto? activeWagerDto = null;
            // No active wager is a normal case and leaves ActiveWager null with Success still
            // true.
            if (activeWager != null)
            {
                activeWagerDto = MapToDto(activeWager);
            }

            // An empty history maps to an empty list.
            var recentWagerDtos = recentWagers.Select(MapToDto).ToList();

            return new GetActiveStreakWagerResult
            {
                Success = true,
                ActiveWager = activeWagerDto,
                RecentWagers = recentWagerDtos,
                TotalWagersWon = totalWon,
                TotalBonusXpEarned = totalBonusXpEarned
            };
        }
        catch (Exception ex)
        {
            // The exception goes to the log, while the caller receives only the fixed message
            // below.
            _logger.LogError(ex, "Error fetching streak wager data");
            return new GetActiveStreakWagerResult
            {
                Success = false,
                ErrorMessage = "Failed to load wager data"
            };
        }
    }

    /// <summary>
    /// Copies fields one to one; it reads nothing from the database.
    /// </summary>
    private static StreakWagerDto MapToDto(StreakWager wager)
    {
        return new StreakWagerDto
        {
            Id = wager.Id,
            WagerDays = wager.WagerDays,
            BonusXp = wager.BonusXp,
            StreakAtWagerTime = wager.StreakAtWagerTime,
            StartDate = wager.StartDate,
            EndDate = wager.EndDate,
            Status = wager.Status.ToString(),
            DaysRemaining = wager.DaysRemaining,
            ProgressPercent = wager.ProgressPercent,
            ResolvedAt = wager.ResolvedAt
        };
    }
}
