/*
 * Defines the command, result and handler that unpublish a puzzle by its Id and report the outcome
 * through Success and ErrorMessage.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.OperationsDaily;

/// <summary>
/// Command to unpublish a puzzle
/// </summary>
public class UnpublishPuzzleCommand : ICommand<UnpublishPuzzleResult>
{
    public Guid PuzzleId { get; set; }
}

/// <summary>
/// Result of unpublishing puzzle
/// </summary>
public class UnpublishPuzzleResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for UnpublishPuzzleCommand
/// </summary>
public class UnpublishPuzzleCommandHandler : ICommandHandler<UnpublishPuzzleCommand, UnpublishPuzzleResult>
{
    private readonly IApplicationDbContext _context;

    public UnpublishPuzzleCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<UnpublishPuzzleResult> HandleAsync(UnpublishPuzzleCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // The puzzle is looked up by Id alone, with no DeletedAt condition.
            var puzzle = await _context.OperationsDailies
                .FirstOrDefaultAsync(p => p.Id == command.PuzzleId, cancellationToken);

            if (puzzle == null)
            {
                return new UnpublishPuzzleResult
                {
                    Success = false,
                    ErrorMessage = "Puzzle not found"
                };
            }

            // A puzzle whose IsActive is already false is rejected, so a second unpublish of the
            // same puzzle returns a failure instead of succeeding again.
            if (!puzzle.IsActive)
            {
                return new UnpublishPuzzleResult
                {
                    Success = false,
                    ErrorMessage = "Puzzle is already unpublished"
                };
            }

            // Unpublish only changes the tracked entity; nothing is stored until SaveChangesAsync
            // below.
            puzzle.Unpublish();

            await _context.SaveChangesAsync(cancellationToken);

            return new UnpublishPuzzleResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            // No logger is injected, so the prefixed exception message returned to the caller is
            // the only record of the failure.
            return new UnpublishPuzzleResult
            {
                Success = false,
                ErrorMessage = $"Failed to unpublish puzzle: {ex.Message}"
            };
        }
    }
}
