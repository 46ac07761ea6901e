/*
 * Moves a draft puzzle to the published state: HandleAsync loads it by id, rejects a missing one
 * or one whose IsActive is already true, then calls Publish and saves, turning any exception into
 * a failed result carrying its message.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.OperationsDaily;

/// <summary>
/// Command to publish a draft puzzle (Administrator).
/// </summary>
public class PublishPuzzleCommand : ICommand<PublishPuzzleResult>
{
    public Guid PuzzleId { get; set; }
}

/// <summary>
/// Result of publishing a puzzle.
/// </summary>
public class PublishPuzzleResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime? PublishedAt { get; set; }
}

/// <summary>
/// Handler for publishing draft puzzles.
/// </summary>
public class PublishPuzzleCommandHandler : ICommandHandler<PublishPuzzleCommand, PublishPuzzleResult>
{
    private readonly IApplicationDbContext _context;
    
    public PublishPuzzleCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }
    
    public async Task<PublishPuzzleResult> HandleAsync(PublishPuzzleCommand command, CancellationToken cancellationToken)
    {
        try
        {
            var puzzle = await _context.OperationsDailies
                .FirstOrDefaultAsync(p => p.Id == command.PuzzleId, cancellationToken);
            
            if (puzzle == null)
            {
                return new PublishPuzzleResult
                {
                    Success = false,
                    ErrorMessage = "Puzzle not found"
                };
            }
            
            // IsActive is what counts as published here; this guard keeps a second request from
            // calling Publish again.
            if (puzzle.IsActive)
            {
                return new PublishPuzzleResult
                {
                    Success = false,
                    ErrorMessage = "Puzzle is already published"
                };
            }
            
            puzzle.Publish();
            await _context.SaveChangesAsync(cancellationToken);
            
            // PublishedAt is taken from the clock after the save, not read from the entity, so it
            // can differ slightly from any time Publish recorded.
            return new PublishPuzzleResult
            {
                Success = true,
                PublishedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            // The raw exception message follows the fixed prefix.
            return new PublishPuzzleResult
            {
                Success = false,
                ErrorMessage = $"Failed to publish puzzle: {ex.Message}"
            };
        }
    }
}
