using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Operations;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Query to get complete train consist with car details
/// </summary>
public class GetTrainConsistQuery : IQuery<GetTrainConsistResult>
{
    /// <summary>
    /// Train ID to get consist for
    /// </summary>
    public Guid TrainId { get; set; }

    /// <summary>
    /// Railroad layout ID (required, for consistency and cache scope)
    /// </summary>
    public Guid LayoutId { get; set; }
}

/// <summary>
/// Result of GetTrainConsistQuery with full consist details
/// </summary>
public class GetTrainConsistResult
{
    /// <summary>
    /// Whether the query succeeded
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if Success is false
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Train name
    /// </summary>
    public string TrainName { get; set; } = string.Empty;

    /// <summary>
    /// Total physical length in feet
    /// </summary>
    public decimal TotalLengthFeet { get; set; }

    /// <summary>
    /// Total weight in pounds
    /// </summary>
    public int TotalWeightLbs { get; set; }

    /// <summary>
    /// Total tonnage in short tons
    /// </summary>
    public decimal TotalTonnage { get; set; }

    /// <summary>
    /// Total car count
    /// </summary>
    public int TotalCars { get; set; }

    /// <summary>
    /// Ordered list of consist entries with car and equipment details
    /// </summary>
    public List<ConsistEntryDto> Cars { get; set; } = new();
}

/// <summary>
/// Handler for GetTrainConsistQuery
/// </summary>
public class GetTrainConsistQueryHandler : IQueryHandler<GetTrainConsistQuery, GetTrainConsistResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetTrainConsistQueryHandler> _logger;

    public GetTrainConsistQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetTrainConsistQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Every outcome, including missing tenant, missing train and exceptions, returns Success false
    /// with no ErrorMessage. Callers cannot tell "not found" from "empty consist" except through
    /// TrainName.
    /// </summary>
    public async Task<GetTrainConsistResult> HandleAsync(GetTrainConsistQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new GetTrainConsistResult
                {
                    TrainName = "",
                    TotalLengthFeet = 0,
                    TotalWeightLbs = 0,
                    TotalTonnage = 0,
                    TotalCars = 0,
                    Cars = []
                };
            }

            // Load the train
            var train = await _context.Trains
                .Where(t => t.Id == query.TrainId && t.OrganizationId == tenantId.Value && t.LayoutId == query.LayoutId && t.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            // The train must match both the organization and the layout, so a valid train ID under
            // a different layout is treated as missing.
            if (train is null)
            {
                return new GetTrainConsistResult
                {
                    TrainName = "",
                    TotalLengthFeet = 0,
                    TotalWeightLbs = 0,
                    TotalTonnage = 0,
                    TotalCars = 0,
                    Cars = []
                };
            }

            // Load the equipment consist for this train
            var consist = await _context.EquipmentConsists
                .Where(c => c.TrainId == query.TrainId && c.OrganizationId == tenantId.Value && c.LayoutId == query.LayoutId && c.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            // A train with no consist still reports its Name here, while the populated result
            // below reports Symbol. The two paths can therefore show different text in TrainName.
            if (consist is null)
            {
                // No consist found - return empty result
                return new GetTrainConsistResult
                {
                    TrainName = train.Name,
                    TotalLengthFeet = 0,
                    TotalWeightLbs = 0,
                    TotalTonnage = 0,
                    TotalCars = 0,
                    Cars = []
                };
            }

            // Load all active entries for this consist with related entities
            var consistEntries = await _context.EquipmentConsistEntries
                .Where(ce => ce.EquipmentConsistId == consist.Id
                    && ce.OrganizationId == tenantId.Value
                    && ce.IsActive
                    && ce.DeletedAt == null)
                .Include(ce => ce.FreightCar)
                .Include(ce => ce.Locomotive)
                .Include(ce => ce.CabooseCar)
                .OrderBy(ce => ce.Position)
                .ToListAsync(cancellationToken);

            // Map entries to DTOs
            var entryDtos = new List<ConsistEntryDto>(capacity: consistEntries.Count);

            // Each entry is expected to reference one kind of equipment. If several IDs are set,
            // the freight car wins, then the locomotive, then the caboose, both for EquipmentId
            // and for the display text.
            foreach (var entry in consistEntries)
            {
                var dto = new ConsistEntryDto
                {
                    Id = entry.Id,
                    Position = entry.Position,
                    EntryType = entry.EntryType.ToString(),
                    LengthFeet = entry.LengthFeet,
                    WeightLbs = entry.WeightLbs,
                    ConsistFlags = entry.ConsistFlags?.Select(f => f.ToString()).ToList() ?? [],
                    Notes = entry.Notes,
                    IsConductorPosition = entry.IsConductorPosition,
                    IsPlacarded = entry.IsPlacarded,
                    UnNumber = entry.UnNumber
                };

                // Set equipment ID based on type
                if (entry.FreightCarId.HasValue)
                {
                    // If no equipment ID is set, EquipmentId keeps its default value.
                    dto.EquipmentId = entry.FreightCarId.Value;
                }
                else if (entry.LocomotiveId.HasValue)
                {
                    dto.EquipmentId = entry.LocomotiveId.Value;
                }
                else if (entry.CabooseCarId.HasValue)
                {
                    dto.EquipmentId = entry.CabooseCarId.Value;
                }

                // Build display string and image URL based on car type
                if (entry.FreightCar is not null)
                {
                    // CarType is not included in the query, so it is null unless it was already
                    // loaded. In that case the display falls back to the reporting mark alone.
                    var carTypeName = entry.FreightCar.CarType?.Name;
                    var reportingMark = entry.FreightCar.ReportingMark;
                    dto.CarDisplay = carTypeName is not null
                        ? $"{reportingMark} {carTypeName}"
                        : reportingMark;
                    dto.ImageUrl = entry.FreightCar.ImageUrl;
                }
                else if (entry.Locomotive is not null)
                {
                    var model = entry.Locomotive.Model;
                    var reportingMark = entry.Locomotive.ReportingMark;
                    dto.CarDisplay = model is not null
                        ? $"{reportingMark} {model}"
                        : reportingMark;
                    dto.ImageUrl = entry.Locomotive.ImageUrl;
                }
                else if (entry.CabooseCar is not null)
                {
                    // Units is appended after the reporting mark when present, for example the
                    // mark followed by its units value.
                    var units = entry.CabooseCar.Units;
                    var reportingMark = entry.CabooseCar.ReportingMark;
                    dto.CarDisplay = units is not null
                        ? $"{reportingMark} {units}"
                        : reportingMark;
                    dto.ImageUrl = entry.CabooseCar.ImageUrl;
                }

                entryDtos.Add(dto);
            }

            // The totals come from the stored consist record, not from the loaded entries. They
            // can differ from Cars when some entries are inactive or deleted.
            return new GetTrainConsistResult
            {
                TrainName = train.Symbol,
                TotalLengthFeet = consist.TotalLengthFeet,
                TotalWeightLbs = consist.TotalWeightLbs,
                TotalTonnage = consist.TotalTonnage,
                TotalCars = consist.TotalCars,
                Cars = entryDtos
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error querying train consist for train {TrainId}", query.TrainId);
            return new GetTrainConsistResult
            {
                TrainName = "",
                TotalLengthFeet = 0,
                TotalWeightLbs = 0,
                TotalTonnage = 0,
                TotalCars = 0,
                Cars = []
            };
        }
    }
}
