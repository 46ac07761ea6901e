/*
 * Marks one puzzle as deleted through its own Delete method and saves that change; a missing id or
 * any thrown exception comes back as a failed result with a message instead of propagating to the
 * caller.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.OperationsDaily;

/// <summary>
/// Command to soft-delete/deactivate a puzzle (Administrator).
/// </summary>
public class DeletePuzzleCommand : ICommand<DeletePuzzleResult>
{
    public Guid PuzzleId { get; set; }
}

/// <summary>
/// Result of deleting a puzzle.
/// </summary>
public class DeletePuzzleResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for deleting puzzles (soft delete).
/// </summary>
public class DeletePuzzleCommandHandler : ICommandHandler<DeletePuzzleCommand, DeletePuzzleResult>
{
    private readonly IApplicationDbContext _context;
    
    public DeletePuzzleCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }
    
    /// <summary>
    /// The lookup matches on id alone and has no DeletedAt filter, unlike the generate and
    /// regenerate handlers.
    /// </summary>
    public async Task<DeletePuzzleResult> HandleAsync(DeletePuzzleCommand command, CancellationToken cancellationToken)
    {
        try
        {
            var puzzle = await _context.OperationsDailies
                .FirstOrDefaultAsync(p => p.Id == command.PuzzleId, cancellationToken);
            
            if (puzzle == null)
            {
                return new DeletePuzzleResult
                {
                    Success = false,
                    ErrorMessage = "Puzzle not found"
                };
            }
            
            // Soft delete using domain method
            puzzle.Delete();
            
            // The change made by Delete is persisted only by this save; if the save throws, the
            // catch below returns a failed result and Success is never set to true.
            await _context.SaveChangesAsync(cancellationToken);
            
            return new DeletePuzzleResult { Success = true };
        }
        catch (Exception ex)
        {
            // The raw exception message is appended after the "Failed to delete puzzle:" prefix,
            // so callers see its exact wording.
            return new DeletePuzzleResult
            {
                Success = false,
                ErrorMessage = $"Failed to delete puzzle: {ex.Message}"
            };
        }
    }
}
