namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// What <see cref="GraphPuzzleGenerator"/> is asked to build: how many cars, where the locomotive
/// starts (null: a node cars never use), and the search limits.
/// </summary>
public sealed record PuzzleGenerationOptions
{
    public int CarCount { get; init; } = 3;
    public Guid? LocomotiveStartNode { get; init; }
    public int MaxAttempts { get; init; } = 50;
    public int MaxSolveMoves { get; init; } = 100;
    public int? Seed { get; init; }
}

/// <summary>
/// A generated puzzle (start state and goals as JSON, with the solver's move count) or why none
/// could be generated.
/// </summary>
public sealed record PuzzleGenerationResult(
    bool IsSuccess, string? StateJson, string? GoalsJson, int OptimalMoveCount, int CarCount, string? Error)
{
    public static PuzzleGenerationResult Succeeded(string stateJson, string goalsJson, int optimalMoveCount, int carCount) =>
        new(true, stateJson, goalsJson, optimalMoveCount, carCount, null);

    public static PuzzleGenerationResult Failed(string error) => new(false, null, null, 0, 0, error);
}

/// <summary>
/// Start state of a generated puzzle as stored: locomotive node and each car's node.
/// </summary>
public sealed class PuzzleStateData
{
    public Guid LocomotiveNodeId { get; init; }
    public Dictionary<string, Guid> CarPositions { get; init; } = new();
}

/// <summary>
/// Goals of a generated puzzle as stored: each car's target node.
/// </summary>
public sealed class PuzzleGoalsData
{
    public Dictionary<string, Guid> TargetPositions { get; init; } = new();
}
