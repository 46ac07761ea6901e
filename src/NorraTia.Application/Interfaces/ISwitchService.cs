using NorraTia.Application.Features.RailCommand.Switches.Queries.GetSwitchList;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for generating and managing switchlists (drill sheets).
/// </summary>
public interface ISwitchService
{
    /// <summary>
    /// Generates a switchlist from bill of lading data.
    /// </summary>
    /// <param name="carCardIds">Car card IDs to generate switchlist for.</param>
    /// <param name="trainSymbol">Train symbol.</param>
    /// <param name="trainDate">Train date.</param>
    /// <param name="crewProfileId">Optional crew profile to record points.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Generated switchlist.</returns>
    Task<SwitchlistGenerationResult> GenerateFromBolAsync(
        IEnumerable<Guid> carCardIds,
        string trainSymbol,
        DateOnly trainDate,
        Guid? crewProfileId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a switchlist by ID with all moves.
    /// </summary>
    Task<SwitchListDto?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets today's switchlist for a train.
    /// </summary>
    Task<SwitchListDto?> GetForTrainAsync(
        string trainSymbol,
        DateOnly trainDate,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts work on a switchlist.
    /// </summary>
    Task<(bool Success, string? Error)> StartAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Completes a switchlist and records points.
    /// </summary>
    Task<(bool Success, string? Error)> CompleteAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Completes an individual move and records points.
    /// </summary>
    Task<(bool Success, string? Error)> CompleteMoveAsync(
        Guid switchListId,
        Guid moveId,
        bool pushedOntoIndustry = false,
        string? note = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks an individual move as failed.
    /// </summary>
    Task<(bool Success, string? Error)> FailMoveAsync(
        Guid switchListId,
        Guid moveId,
        string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks an individual move as skipped.
    /// </summary>
    Task<(bool Success, string? Error)> SkipMoveAsync(
        Guid switchListId,
        Guid moveId,
        string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds a move to an existing switchlist.
    /// </summary>
    Task<(bool Success, string? Error, Guid? MoveId)> AddMoveAsync(
        Guid switchListId,
        AddMoveRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a move from a switchlist.
    /// </summary>
    Task<(bool Success, string? Error)> RemoveMoveAsync(
        Guid switchListId,
        Guid moveId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets work needed at a specific industry.
    /// Used for the Industry Puzzle game flow.
    /// </summary>
    Task<IndustryWorkSummary?> GetIndustryWorkSummaryAsync(
        Guid industryId,
        Guid? switchListId = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Request to add a move to a switchlist.
/// </summary>
public record AddMoveRequest
{
    /// <summary>
    /// Required so every added move names the car it acts on; the init-only properties make the
    /// request immutable once built.
    /// </summary>
    public required Guid CarCardId { get; init; }
    public required SwitchMoveType MoveType { get; init; }
    /// <summary>
    /// Optional because not every move type targets an industry; when null the move carries no
    /// industry link.
    /// </summary>
    public Guid? IndustryId { get; init; }
    public string? TrackDesignation { get; init; }
    public string? SpecialInstructions { get; init; }
}

/// <summary>
/// Result of switchlist generation.
/// </summary>
public record SwitchlistGenerationResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Null whenever Success is false; set from the generated list's Id only by Ok.
    /// </summary>
    public Guid? SwitchlistId { get; init; }
    public string? TrainSymbol { get; init; }
    public int TotalMoves { get; init; }
    public int PointsAvailable { get; init; }
    /// <summary>
    /// Nullable so an error result can carry no status; a successful result always copies the
    /// list's status.
    /// </summary>
    public SwitchListStatus? Status { get; init; }

    /// <summary>
    /// Only Success and ErrorMessage are set on failure, so SwitchlistId and Status stay null and
    /// TotalMoves and PointsAvailable stay zero; callers should check Success before reading them.
    /// </summary>
    public static SwitchlistGenerationResult Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };

    /// <summary>
    /// PointsAvailable is filled from the list's PointsEarned, so it reports the points recorded on
    /// the list when it is generated, not a separately computed maximum.
    /// </summary>
    public static SwitchlistGenerationResult Ok(SwitchList switchList) => new()
    {
        Success = true,
        SwitchlistId = switchList.Id,
        TrainSymbol = switchList.TrainSymbol,
        TotalMoves = switchList.TotalMoves,
        PointsAvailable = switchList.PointsEarned,
        Status = switchList.Status
    };
}

/// <summary>
/// Summary of work at an industry (for Industry Puzzle game).
/// </summary>
public record IndustryWorkSummary
{
    public required Guid IndustryId { get; init; }
    public required string IndustryName { get; init; }
    public required string Location { get; init; }
    /// <summary>
    /// CarsToSpot and CarsToPull are plain counts set separately from PendingCars, so nothing here
    /// keeps them in step with the entries in that list.
    /// </summary>
    public int CarsToSpot { get; init; }
    public int CarsToPull { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an industry with no waiting work yields an empty collection
    /// rather than null.
    /// </summary>
    public List<PendingCarWork> PendingCars { get; init; } = [];
}

/// <summary>
/// Pending car work at an industry.
/// </summary>
public record PendingCarWork
{
    public required Guid CarCardId { get; init; }
    public required string ReportingMarks { get; init; }
    /// <summary>
    /// WorkType uses the same SwitchMoveType values as a move request, so a pending car can be
    /// turned into an AddMoveRequest without mapping.
    /// </summary>
    public required SwitchMoveType WorkType { get; init; }
    public string? Commodity { get; init; }
    public bool IsLoaded { get; init; }
    /// <summary>
    /// Null when the pending car has no waybill attached.
    /// </summary>
    public Guid? WaybillId { get; init; }
}
