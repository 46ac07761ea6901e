/*
 * Builds the puzzle for one calendar date from a seeded Random, so the same date, seed and
 * overrides give the same type, difficulty, move count, time target and points. HandleAsync first
 * refuses a date that already has a non-deleted puzzle unless only a preview is asked for. It then
 * derives the values and numbers the puzzle one above the highest live number, or 1 when there is
 * none. It either returns the preview alone or creates, optionally publishes and saves the entity.
 * Every failure is returned as a result with Success false rather than thrown.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.OperationsDaily;

/// <summary>
/// Command to generate a new daily puzzle
/// </summary>
public class GenerateDailyPuzzleCommand : ICommand<GenerateDailyPuzzleResult>
{
    /// <summary>
    /// Target date for the puzzle
    /// </summary>
    public DateTime PuzzleDate { get; set; }
    
    /// <summary>
    /// Optional: Specify puzzle type (otherwise auto-selected)
    /// </summary>
    public string? PuzzleType { get; set; }
    
    /// <summary>
    /// Optional: Specify difficulty level (1-5, otherwise auto-calculated)
    /// </summary>
    public int? DifficultyLevel { get; set; }
    
    /// <summary>
    /// Optional: Seed for deterministic puzzle generation
    /// </summary>
    public int? Seed { get; set; }
    
    /// <summary>
    /// If true, creates as draft (not published)
    /// </summary>
    public bool PreviewOnly { get; set; }
    
    /// <summary>
    /// If true, automatically publishes the puzzle
    /// </summary>
    public bool AutoPublish { get; set; }
}

/// <summary>
/// Result of puzzle generation
/// </summary>
public class GenerateDailyPuzzleResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? PuzzleId { get; set; }
    public int PuzzleNumber { get; set; }
    public PuzzlePreview? Preview { get; set; }
    public bool WasPublished { get; set; }
}

/// <summary>
/// Preview of a generated puzzle
/// </summary>
public class PuzzlePreview
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string PuzzleType { get; set; } = string.Empty;
    public int DifficultyLevel { get; set; }
    public int OptimalMoves { get; set; }
    public int TargetTimeSeconds { get; set; }
    public int BasePoints { get; set; }
    public bool IsSolvable { get; set; }
    public decimal EstimatedDifficulty { get; set; }
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// Handler for generating daily puzzles
/// </summary>
public class GenerateDailyPuzzleCommandHandler : ICommandHandler<GenerateDailyPuzzleCommand, GenerateDailyPuzzleResult>
{
    private readonly IApplicationDbContext _context;
    
    public GenerateDailyPuzzleCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }
    
    public async Task<GenerateDailyPuzzleResult> HandleAsync(
        GenerateDailyPuzzleCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Date drops the time of day, so the duplicate check, the seed and the title all work
            // on the calendar day only.
            var puzzleDate = command.PuzzleDate.Date;
            
            // Check if puzzle already exists for this date
            var existingPuzzle = await _context.OperationsDailies
                .FirstOrDefaultAsync(p => p.PuzzleDate == puzzleDate && p.DeletedAt == null, cancellationToken);
            
            // PreviewOnly skips the duplicate check, so a preview can be made for a date that
            // already has a puzzle; that path saves nothing.
            if (existingPuzzle != null && !command.PreviewOnly)
            {
                return new GenerateDailyPuzzleResult
                {
                    Success = false,
                    ErrorMessage = $"A puzzle already exists for {puzzleDate:yyyy-MM-dd}"
                };
            }
            
            // Generate deterministic puzzle
            var daySeed = puzzleDate.DayOfYear + (command.Seed ?? 0);
            // Example: 1 February is day 32, so Seed 5 seeds the generator with 37 and no Seed
            // with 32; the same day of year in any year gives the same sequence.
            var random = new Random(daySeed);
            
            var puzzleTypes = new[]
            {
                "Timesaver",
                "InglenookSidings",
                "IndustrySwitching",
                "CrewAssignment"
            };
            
            // The type draw only happens when PuzzleType is null, so supplying a type shifts every
            // later draw and changes the difficulty, moves and time produced from the same seed.
            var puzzleType = command.PuzzleType ?? puzzleTypes[random.Next(puzzleTypes.Length)];
            // Next(1, 6) excludes 6, giving 1 to 5; a supplied level is not range-checked here.
            // For level 3, optimal moves fall in 11 to 14 (9 plus 2 to 5), target time in 210 to
            // 299 seconds (180 plus 30 to 119), and base points are 300.
            var difficultyLevel = command.DifficultyLevel ?? random.Next(1, 6);
            
            // Calculate optimal moves based on difficulty
            var optimalMoves = (difficultyLevel) * 3 + random.Next(2, 6);
            
            // Target time based on difficulty
            var targetTimeSeconds = (difficultyLevel) * 60 + random.Next(30, 120);
            
            // Points based on difficulty
            var basePoints = (difficultyLevel) * 100;
            
            // Generate title
            var title = $"Daily {puzzleType} Challenge #{puzzleDate:yyyyMMdd}";
            // GetDifficultyName turns a level outside 1 to 5 into "Unknown", so an out-of-range
            // override still yields a description.
            var description = $"A {GetDifficultyName(difficultyLevel)} {puzzleType} puzzle for {puzzleDate:MMMM dd, yyyy}";
            
            // Generate configuration (mock deterministic data)
            var configuration = GenerateConfiguration(puzzleType, difficultyLevel, daySeed);
            // Both JSON strings get the combined daySeed, not command.Seed; the configuration also
            // embeds the current time, so its text differs between runs even when every other
            // value repeats.
            var solution = GenerateSolution(puzzleType, daySeed);
            
            // Get next puzzle number
            var puzzleNumber = (await _context.OperationsDailies
                .Where(p => p.DeletedAt == null)
                .MaxAsync(p => (int?)p.PuzzleNumber, cancellationToken) ?? 0) + 1;
            
            // EstimatedDifficulty takes one more draw after the others and adds 0.0 to 0.9 to the
            // level, e.g. 3.0 to 3.9 for level 3; IsSolvable is set to true without any check.
            var preview = new PuzzlePreview
            {
                Title = title,
                Description = description,
                PuzzleType = puzzleType,
                DifficultyLevel = difficultyLevel,
                OptimalMoves = optimalMoves,
                TargetTimeSeconds = targetTimeSeconds,
                BasePoints = basePoints,
                IsSolvable = true, // Always deterministic = solvable
                EstimatedDifficulty = difficultyLevel + (decimal)random.Next(0, 10) / 10,
                Warnings = new List<string>()
            };
            
            // This return happens before any entity exists, so PuzzleId stays null and
            // WasPublished false, and PuzzleNumber is only the number the next save would get.
            if (command.PreviewOnly)
            {
                return new GenerateDailyPuzzleResult
                {
                    Success = true,
                    PuzzleNumber = puzzleNumber,
                    Preview = preview
                };
            }
            
            // Create the puzzle as a draft
            var puzzle = Domain.Entities.OperationsDaily.Create(
                puzzleDate: puzzleDate,
                puzzleNumber: puzzleNumber,
                puzzleType: puzzleType,
                difficultyLevel: difficultyLevel,
                title: title,
                description: description,
                configuration: configuration,
                solution: solution,
                optimalMoves: optimalMoves,
                targetTimeSeconds: targetTimeSeconds,
                basePoints: basePoints);
            
            // Auto-publish if requested
            if (command.AutoPublish)
            {
                // Publish runs before Add and the save, so the puzzle is written once, already in
                // its published state.
                puzzle.Publish();
            }
            
            _context.OperationsDailies.Add(puzzle);
            await _context.SaveChangesAsync(cancellationToken);
            
            // WasPublished echoes the AutoPublish flag rather than reading the entity's state.
            return new GenerateDailyPuzzleResult
            {
                Success = true,
                PuzzleId = puzzle.Id,
                PuzzleNumber = puzzleNumber,
                Preview = preview,
                WasPublished = command.AutoPublish
            };
        }
        catch (Exception ex)
        {
            // Exceptions from Create, Publish or the save end up here with their raw message.
            return new GenerateDailyPuzzleResult
            {
                Success = false,
                ErrorMessage = $"Failed to generate daily puzzle: {ex.Message}"
            };
        }
    }
    
    /// <summary>
    /// Used only for the description text.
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
    /// The Seed stored in this JSON is the combined day-plus-offset value, so it can differ from
    /// the Seed the command supplied.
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
    /// The solution holds only the type, the seed and a fixed algorithm label, with no time field,
    /// so equal inputs give identical JSON.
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
