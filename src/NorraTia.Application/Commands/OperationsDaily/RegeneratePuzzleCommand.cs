/*
 * Rebuilds the generated content of an existing, non-deleted puzzle that no player has attempted,
 * keeping its id, date and number. HandleAsync takes type, difficulty and seed from the command or
 * falls back to the puzzle's own values. It derives moves, time, points, title, description and
 * the two JSON strings with the same formulas as daily generation. It writes them through
 * UpdateConfiguration, saves, and returns a preview built from those values. Failures come back as
 * a result with Success false.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.OperationsDaily;

/// <summary>
/// Command to regenerate an existing puzzle with a new configuration.
/// Only works for puzzles that haven't been attempted yet.
/// </summary>
public class RegeneratePuzzleCommand : ICommand<RegeneratePuzzleResult>
{
    public Guid PuzzleId { get; set; }
    public string? PuzzleType { get; set; }
    public int? DifficultyLevel { get; set; }
    public int? Seed { get; set; }
}

/// <summary>
/// Result of puzzle regeneration.
/// </summary>
public class RegeneratePuzzleResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public PuzzlePreview? Preview { get; set; }
}

/// <summary>
/// Handler for regenerating puzzles.
/// </summary>
public class RegeneratePuzzleCommandHandler : ICommandHandler<RegeneratePuzzleCommand, RegeneratePuzzleResult>
{
    private readonly IApplicationDbContext _context;
    
    public RegeneratePuzzleCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }
    
    public async Task<RegeneratePuzzleResult> HandleAsync(RegeneratePuzzleCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Attempts are eager-loaded with the puzzle, and puzzles with DeletedAt set are
            // excluded, so they read as not found.
            var puzzle = await _context.OperationsDailies
                .Include(p => p.Attempts)
                .FirstOrDefaultAsync(p => p.Id == command.PuzzleId && p.DeletedAt == null, cancellationToken);
            
            if (puzzle == null)
            {
                return new RegeneratePuzzleResult
                {
                    Success = false,
                    ErrorMessage = "Puzzle not found"
                };
            }
            
            // Regeneration is allowed only while TotalAttempts is 0.
            if (puzzle.TotalAttempts > 0)
            {
                return new RegeneratePuzzleResult
                {
                    Success = false,
                    ErrorMessage = "Cannot regenerate a puzzle that has already been attempted by players"
                };
            }
            
            var puzzleType = command.PuzzleType ?? puzzle.PuzzleType;
            var difficultyLevel = command.DifficultyLevel ?? puzzle.DifficultyLevel;
            // A supplied Seed is used alone, unlike generation, which adds it to the day of year;
            // without one the seed is the day of year plus the current millisecond (0 to 999),
            // e.g. day 32 at millisecond 450 gives 482, so repeated calls usually differ.
            var seed = command.Seed ?? puzzle.PuzzleDate.DayOfYear + DateTime.UtcNow.Millisecond;
            
            var random = new Random(seed);
            
            // No type draw comes first here, so one seed gives different numbers than in
            // GenerateDailyPuzzleCommandHandler when that handler draws the type; for level 2,
            // moves fall in 8 to 11, time in 150 to 239 seconds, and points are 200.
            var optimalMoves = difficultyLevel * 3 + random.Next(2, 6);
            var targetTimeSeconds = difficultyLevel * 60 + random.Next(30, 120);
            var basePoints = difficultyLevel * 100;
            
            // Title and description keep the puzzle's original date; only the type and difficulty
            // wording can change.
            var title = $"Daily {puzzleType} Challenge #{puzzle.PuzzleDate:yyyyMMdd}";
            var description = $"A {GetDifficultyName(difficultyLevel)} {puzzleType} puzzle for {puzzle.PuzzleDate:MMMM dd, yyyy}";
            
            var configuration = GenerateConfiguration(puzzleType, difficultyLevel, seed);
            var solution = GenerateSolution(puzzleType, seed);
            
            puzzle.UpdateConfiguration(
                puzzleType: puzzleType,
                difficultyLevel: difficultyLevel,
                title: title,
                description: description,
                configuration: configuration,
                solution: solution,
                optimalMoves: optimalMoves,
                targetTimeSeconds: targetTimeSeconds,
                basePoints: basePoints);
            
            // The update is saved before the preview is built, so a preview is returned only once
            // the new values are stored.
            await _context.SaveChangesAsync(cancellationToken);
            
            // EstimatedDifficulty uses the next draw after the saved values, adding 0.0 to 0.9 to
            // the level, and is not written to the puzzle.
            var preview = new PuzzlePreview
            {
                Title = title,
                Description = description,
                PuzzleType = puzzleType,
                DifficultyLevel = difficultyLevel,
                OptimalMoves = optimalMoves,
                TargetTimeSeconds = targetTimeSeconds,
                BasePoints = basePoints,
                IsSolvable = true,
                EstimatedDifficulty = difficultyLevel + (decimal)random.Next(0, 10) / 10,
                Warnings = new List<string>()
            };
            
            return new RegeneratePuzzleResult
            {
                Success = true,
                Preview = preview
            };
        }
        catch (Exception ex)
        {
            // The raw exception message follows the fixed prefix.
            return new RegeneratePuzzleResult
            {
                Success = false,
                ErrorMessage = $"Failed to regenerate puzzle: {ex.Message}"
            };
        }
    }
    
    /// <summary>
    /// Same mapping as in GenerateDailyPuzzleCommandHandler; changing one without the other makes
    /// regenerated descriptions read differently from generated ones.
    /// </summary>
    private static string GetDifficultyName(int level) => level switch
    {
        1 => "Beginner",
        2 => "Easy",
        3 => "Medium",
        4 => "Hard",
        5 => "Expert",
        _ => "Unknown"
    };
    
    /// <summary>
    /// The stored Seed is the effective seed, including the millisecond-based one, and GeneratedAt
    /// makes each call's JSON unique.
    /// </summary>
    private static string GenerateConfiguration(string puzzleType, int difficultyLevel, int seed)
    {
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            Type = puzzleType,
            Difficulty = difficultyLevel,
            Seed = seed,
            GeneratedAt = DateTime.UtcNow
        });
    }
    
    /// <summary>
    /// With the same type and seed this gives the same text as the generator's solution JSON.
    /// </summary>
    private static string GenerateSolution(string puzzleType, int seed)
    {
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            Type = puzzleType,
            Seed = seed,
            Algorithm = "deterministic"
        });
    }
}
