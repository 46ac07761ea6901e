/*
 * Loads one switchlist with its moves, limited to the current organization and excluding a
 * soft-deleted switchlist, and flattens it into a GetLocationSwitchlistResult. Header fields are
 * copied from the stored switchlist. Moves holds one SwitchlistMoveDto per move in SequenceNumber
 * order. Each move's status is reduced to two flags, and its text comes from the move's own
 * GetDescription. A missing organization, an unknown switchlist or any exception gives Success
 * false with ErrorMessage.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Query for getting switchlist for a location
/// </summary>
public class GetLocationSwitchlistQuery : IQuery<GetLocationSwitchlistResult>
{
    /// <summary>
    /// Id of the switchlist. No location id is taken, so the switchlist alone decides which moves
    /// are returned.
    /// </summary>
    public Guid SwitchlistId { get; set; }
}

/// <summary>
/// Query handler for getting switchlist for a location
/// </summary>
public class GetLocationSwitchlistQueryHandler : IQueryHandler<GetLocationSwitchlistQuery, GetLocationSwitchlistResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetLocationSwitchlistQueryHandler> _logger;

    public GetLocationSwitchlistQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetLocationSwitchlistQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetLocationSwitchlistResult> HandleAsync(
        GetLocationSwitchlistQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new GetLocationSwitchlistResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // The Include loads all of the switchlist's moves. Only the switchlist row itself is
            // tested for DeletedAt and OrganizationId.
            var switchlist = await _context.SwitchLists
                .Include(s => s.Moves)
                .FirstOrDefaultAsync(
                    s => s.Id == query.SwitchlistId && s.OrganizationId == tenantId.Value && s.DeletedAt == null,
                    cancellationToken);

            if (switchlist == null)
            {
                return new GetLocationSwitchlistResult
                {
                    Success = false,
                    ErrorMessage = "Switchlist not found"
                };
            }

            // TotalCars, MovesCompleted and TotalMoves are copied from the stored switchlist, not
            // recounted from the loaded moves.
            var result = new GetLocationSwitchlistResult
            {
                Success = true,
                SwitchlistId = switchlist.Id,
                TrainSymbol = switchlist.TrainSymbol,
                TrainName = switchlist.TrainName,
                Status = switchlist.Status,
                TotalCars = switchlist.TotalCars,
                MovesCompleted = switchlist.MovesCompleted,
                TotalMoves = switchlist.TotalMoves,
                EstimatedMinutes = switchlist.EstimatedMinutes
            };

            // Moves are sorted by SequenceNumber in memory. IsCompleted and IsSkipped can never
            // both be true, and both are false for any status other than Completed or Skipped.
            foreach (var move in switchlist.Moves.OrderBy(m => m.SequenceNumber))
            {
                result.Moves.Add(new SwitchlistMoveDto
                {
                    MoveId = move.Id,
                    Sequence = move.SequenceNumber,
                    MoveType = move.MoveType,
                    ReportingMarks = move.CarReportingMark,
                    CarType = move.CarType,
                    Cargo = move.Cargo,
                    IsLoaded = move.IsLoaded,
                    TrackDesignation = move.TrackDesignation,
                    SpecialInstructions = move.SpecialInstructions,
                    IsCompleted = move.Status == SwitchMoveStatus.Completed,
                    IsSkipped = move.Status == SwitchMoveStatus.Skipped,
                    Description = move.GetDescription()
                });
            }

            return result;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is logged with the switchlist id and turned
            // into a generic failure.
            _logger.LogError(ex, "Error querying switchlist {SwitchlistId}", query.SwitchlistId);
            return new GetLocationSwitchlistResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving the switchlist"
            };
        }
    }
}

/// <summary>
/// Result for the GetLocationSwitchlist query
/// </summary>
public class GetLocationSwitchlistResult
{
    /// <summary>
    /// The header fields below mean something only when Success is true. On failure they keep their
    /// defaults, such as an empty TrainSymbol and an empty Moves list.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid SwitchlistId { get; set; }
    public string TrainSymbol { get; set; } = string.Empty;
    public string? TrainName { get; set; }
    public SwitchListStatus Status { get; set; }
    public int TotalCars { get; set; }
    public int MovesCompleted { get; set; }
    public int TotalMoves { get; set; }
    public int? EstimatedMinutes { get; set; }
    public List<SwitchlistMoveDto> Moves { get; set; } = new();
}

/// <summary>
/// A single move on a switchlist
/// </summary>
public class SwitchlistMoveDto
{
    public Guid MoveId { get; set; }
    public int Sequence { get; set; }
    public SwitchMoveType MoveType { get; set; }
    public string? CarType { get; set; }
    public string? Cargo { get; set; }
    public bool IsLoaded { get; set; }
    public string? TrackDesignation { get; set; }
    public string? SpecialInstructions { get; set; }
    public bool IsCompleted { get; set; }
    public bool IsSkipped { get; set; }
    /// <summary>
    /// Filled from the move's CarReportingMark; defaults to empty rather than null.
    /// </summary>
    public string ReportingMarks { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
