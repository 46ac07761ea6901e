/*
 * Returns the text of one hint for a player's attempt and charges its cost the first time it is
 * asked for. HandleAsync loads the attempt only if it belongs to the given user. It then loads the
 * puzzle's non-deleted hints ordered by HintNumber and picks the one whose HintNumber equals
 * HintLevel. If a usage record already exists for this attempt and hint, the hint is returned
 * free. Otherwise it adds a PuzzleHintUsage with the hint's cost, calls UseHint on the attempt and
 * saves both in one SaveChangesAsync. Any failure becomes a result with Success false.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.OperationsDaily;

/// <summary>
/// Request a hint for an active puzzle attempt
/// </summary>
public class RequestPuzzleHintCommand : ICommand<RequestPuzzleHintResult>
{
    public Guid AttemptId { get; set; }
    public Guid UserId { get; set; }
    public int HintLevel { get; set; }
}

public class RequestPuzzleHintResult
{
    public bool Success { get; set; }
    public string? HintText { get; set; }
    public int HintLevel { get; set; }
    public int PointCost { get; set; }
    public int RemainingHints { get; set; }
    public string? ErrorMessage { get; set; }
}

public class RequestPuzzleHintCommandHandler : ICommandHandler<RequestPuzzleHintCommand, RequestPuzzleHintResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RequestPuzzleHintCommandHandler> _logger;

    public RequestPuzzleHintCommandHandler(
        IApplicationDbContext context,
        ILogger<RequestPuzzleHintCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<RequestPuzzleHintResult> HandleAsync(RequestPuzzleHintCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Matching on both id and UserId makes another user's attempt look the same as a
            // missing one.
            var attempt = await _context.DailyPuzzleAttempts
                .FirstOrDefaultAsync(a => a.Id == command.AttemptId && a.UserId == command.UserId, cancellationToken);

            if (attempt == null)
                return new RequestPuzzleHintResult { Success = false, ErrorMessage = "Attempt not found" };

            // Get available hints for this puzzle
            var hints = await _context.PuzzleHints
                .Where(h => h.PuzzleId == attempt.PuzzleId && h.DeletedAt == null)
                .OrderBy(h => h.HintNumber)
                .ToListAsync(cancellationToken);

            if (!hints.Any())
                return new RequestPuzzleHintResult { Success = false, ErrorMessage = "No hints available for this puzzle" };

            // HintLevel must equal a HintNumber exactly; lower levels do not have to be used
            // first.
            var hint = hints.FirstOrDefault(h => h.HintNumber == command.HintLevel);
            if (hint == null)
                return new RequestPuzzleHintResult { Success = false, ErrorMessage = $"Hint level {command.HintLevel} not available" };

            // Check if already used
            var alreadyUsed = await _context.PuzzleHintUsages
                .AnyAsync(u => u.AttemptId == command.AttemptId && u.HintId == hint.Id, cancellationToken);

            // A repeat request adds no usage record and does not call UseHint again, so each hint
            // costs at most once per attempt.
            if (alreadyUsed)
            {
                // Already used this hint, just return the text again (free)
                return new RequestPuzzleHintResult
                {
                    Success = true,
                    HintText = hint.HintText,
                    HintLevel = command.HintLevel,
                    PointCost = 0,
                    RemainingHints = hints.Count - command.HintLevel
                };
            }

            // Record hint usage with point cost
            var usage = PuzzleHintUsage.Create(
                attemptId: command.AttemptId,
                hintId: hint.Id,
                userId: command.UserId,
                pointsDeducted: hint.HintCost);

            // The usage record and the attempt change made by UseHint are written by the single
            // save below, so they are stored together.
            _context.PuzzleHintUsages.Add(usage);
            attempt.UseHint();

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "User {UserId} used hint level {Level} for attempt {AttemptId}",
                command.UserId, command.HintLevel, command.AttemptId);

            // RemainingHints comes from the requested number, not from which hints were used:
            // three hints at level 1 gives 2 even if level 3 was already taken.
            return new RequestPuzzleHintResult
            {
                Success = true,
                HintText = hint.HintText,
                HintLevel = command.HintLevel,
                PointCost = hint.HintCost,
                RemainingHints = hints.Count - command.HintLevel
            };
        }
        catch (Exception ex)
        {
            // The exception is logged with the attempt id, and the caller gets only a generic
            // message.
            _logger.LogError(ex, "Error requesting hint for attempt {AttemptId}", command.AttemptId);
            return new RequestPuzzleHintResult { Success = false, ErrorMessage = "Failed to retrieve hint" };
        }
    }
}
