/*
 * Creates the daily puzzle for a UTC date, which defaults to tomorrow. If that date already has a
 * non-deleted puzzle, it returns that puzzle instead. Type, difficulty, optimal moves, target time
 * and base points come from a Random seeded with the date's day-of-year plus its year. The same
 * seed and the same order of calls give the same values. The puzzle number continues from the
 * highest existing one, and configuration and solution are stored as small JSON strings. Any
 * exception comes back as a failed result carrying its message.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Application.Commands.OperationsGaming;

/// <summary>
/// When the puzzle already existed, Success and AlreadyExists are both true; on failure only
/// ErrorMessage is set.
/// </summary>
public class GenerateDailyPuzzleResult
{
    public bool Success { get; set; }
    public Guid? PuzzleId { get; set; }
    public int? PuzzleNumber { get; set; }
    public DateTime? PuzzleDate { get; set; }
    public string? Title { get; set; }
    public bool AlreadyExists { get; set; }
    public string? ErrorMessage { get; set; }
}

public class GenerateDailyPuzzleCommandHandler : ICommandHandler<GenerateDailyPuzzleCommand, GenerateDailyPuzzleResult>
{
    private readonly IApplicationDbContext _context;

    public GenerateDailyPuzzleCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<GenerateDailyPuzzleResult> HandleAsync(GenerateDailyPuzzleCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Determine target date (default to tomorrow)
            var targetDate = (command.TargetDate ?? DateTime.UtcNow.AddDays(1)).Date;

            // Check if puzzle already exists for this date
            var existingPuzzle = await _context.OperationsDailies
                .FirstOrDefaultAsync(p => p.PuzzleDate == targetDate && p.DeletedAt == null, cancellationToken);

            // An existing puzzle is returned unchanged, so repeated calls for one date do not
            // create duplicates or consume puzzle numbers.
            if (existingPuzzle != null)
            {
                return new GenerateDailyPuzzleResult
                {
                    Success = true,
                    AlreadyExists = true,
                    PuzzleId = existingPuzzle.Id,
                    PuzzleNumber = existingPuzzle.PuzzleNumber,
                    PuzzleDate = existingPuzzle.PuzzleDate,
                    Title = existingPuzzle.Title
                };
            }

            // Generate puzzle content based on date
            var dayOfYear = targetDate.DayOfYear;
            // The seed is the sum DayOfYear + Year; for day 45 of year Y it is Y + 45. The same
            // sum is recorded in the configuration and solution JSON.
            var yearSeed = targetDate.Year;
            
            // Use date to create deterministic but varied puzzles
            var random = new Random(dayOfYear + yearSeed);
            
            // The draws below happen in a fixed order, so reordering them changes every generated
            // value for a given date.
            var types = new[] { "Timesaver", "InglenookSidings", "IndustrySwitching", "CrewAssignment" };
            // Next(4) yields an index from 0 to 3, picking one of the four types.
            var puzzleType = types[random.Next(types.Length)];
            
            // The upper bound of Next is exclusive, so levels run from 1 to 5.
            var difficultyLevel = random.Next(1, 6); // 1-5
            // With level 3, moves are 9 plus 2 to 5, giving 11 to 14, and the time is 180 plus 30
            // to 119, giving 210 to 299 seconds. Base points are 300.
            var targetMovements = difficultyLevel * 3 + random.Next(2, 6);
            var timeLimitSeconds = difficultyLevel * 60 + random.Next(30, 120);
            var basePoints = difficultyLevel * 100;

            // Get next puzzle number
            var maxPuzzleNumber = await _context.OperationsDailies
                .Where(p => p.DeletedAt == null)
                .MaxAsync(p => (int?)p.PuzzleNumber, cancellationToken);

            // With no puzzles yet, MaxAsync over the nullable cast returns null, so numbering
            // starts at 1.
            var nextPuzzleNumber = (maxPuzzleNumber ?? 0) + 1;

            // Create puzzle configuration
            var configuration = GenerateConfiguration(puzzleType, difficultyLevel, dayOfYear + yearSeed);
            var solution = GenerateSolution(puzzleType, dayOfYear + yearSeed);

            // The title embeds the date as yyyyMMdd, and the description uses the difficulty name
            // for the level.
            var puzzle = NorraTia.Domain.Entities.OperationsDaily.Create(
                puzzleDate: targetDate,
                puzzleNumber: nextPuzzleNumber,
                puzzleType: puzzleType,
                difficultyLevel: difficultyLevel,
                title: $"Daily {puzzleType} Challenge #{targetDate:yyyyMMdd}",
                description: $"A {GetDifficultyName(difficultyLevel)} {puzzleType} puzzle for {targetDate:MMMM dd, yyyy}",
                configuration: configuration,
                solution: solution,
                optimalMoves: targetMovements,
                targetTimeSeconds: timeLimitSeconds,
                basePoints: basePoints
            );

            _context.OperationsDailies.Add(puzzle);
            await _context.SaveChangesAsync(cancellationToken);

            return new GenerateDailyPuzzleResult
            {
                Success = true,
                PuzzleId = puzzle.Id,
                PuzzleNumber = nextPuzzleNumber,
                PuzzleDate = targetDate,
                Title = puzzle.Title
            };
        }
        catch (Exception ex)
        {
            // Unlike the daily-attempt handler, the exception message is passed back to the
            // caller.
            return new GenerateDailyPuzzleResult
            {
                Success = false,
                ErrorMessage = $"Failed to generate daily puzzle: {ex.Message}"
            };
        }
    }

    private static string GetDifficultyName(int level)
    {
        // Levels outside 1 to 5 map to "Unknown"; this handler only generates 1 to 5.
        return level switch
        {
            1 => "Beginner",
            2 => "Easy",
            3 => "Medium",
            4 => "Hard",
            5 => "Expert",
            _ => "Unknown"
        };
    }

    private static string GenerateConfiguration(string puzzleType, int difficultyLevel, int seed)
    {
        // Because of the timestamp, the configuration JSON differs between runs even for the same
        // date and seed.
        var config = new
        {
            type = puzzleType,
            difficulty = difficultyLevel,
            generatedSeed = seed,
            timestamp = DateTime.UtcNow
        };

        return JsonSerializer.Serialize(config);
    }

    private static string GenerateSolution(string puzzleType, int seed)
    {
        // Holds only the type, the seed and a constant solutionPath value.
        var solution = new
        {
            type = puzzleType,
            seed = seed,
            solutionPath = "deterministic"
        };

        return JsonSerializer.Serialize(solution);
    }
}
