/*
 * Looks up one car card for the current organization and returns its current state together with
 * its most recent waybills, newest first. HandleAsync first requires a tenant id, then loads the
 * non-deleted car card scoped to that tenant, then loads up to MaxEntries non-deleted waybills for
 * the same card and tenant and flattens each into a CarHistoryEntryDto. Nothing is thrown to the
 * caller: a missing tenant, a missing card and any exception inside the method all come back as a
 * result with Success false and an ErrorMessage.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Result of car history query
/// </summary>
public class GetCarHistoryResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Only meaningful when Success is true; failure results leave it at the enum's default value.
    /// </summary>
    public CarCardStatus CurrentStatus { get; set; }
    /// <summary>
    /// Holds the linked location's name when one is loaded, otherwise the car card's free-text
    /// description, so it can be null when neither is set.
    /// </summary>
    public string? CurrentLocation { get; set; }
    public int TotalCycles { get; set; }
    public string ReportingMarks { get; set; } = string.Empty;
    public string AarCarType { get; set; } = string.Empty;
    /// <summary>
    /// Holds at most MaxEntries entries, ordered by CreatedAt newest first, and is empty when the
    /// card has no non-deleted waybills.
    /// </summary>
    public List<CarHistoryEntryDto> History { get; set; } = new();
}

/// <summary>
/// A single waybill entry in a car's operational history
/// </summary>
public class CarHistoryEntryDto
{
    public Guid WaybillId { get; set; }
    public WaybillStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string WaybillNumber { get; set; } = string.Empty;
    public string Commodity { get; set; } = string.Empty;
    public string Origin { get; set; } = string.Empty;
    public string Destination { get; set; } = string.Empty;
}

/// <summary>
/// Handler for GetCarHistoryQuery
/// </summary>
public class GetCarHistoryQueryHandler : IQueryHandler<GetCarHistoryQuery, GetCarHistoryResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetCarHistoryQueryHandler> _logger;

    public GetCarHistoryQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetCarHistoryQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetCarHistoryResult> HandleAsync(GetCarHistoryQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant the lookups below cannot be scoped to an organization, so the
            // handler stops here with a failure.
            if (!tenantId.HasValue)
            {
                return new GetCarHistoryResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // CurrentLocation is included so its Name can be read below without another round
            // trip. Matching OrganizationId and DeletedAt means a card id belonging to another
            // tenant, or a soft-deleted card, is reported as not found.
            var carCard = await _context.CarCards
                .Include(c => c.CurrentLocation)
                .FirstOrDefaultAsync(c => c.Id == query.CarCardId 
                    && c.OrganizationId == tenantId.Value 
                    && c.DeletedAt == null,
                    cancellationToken);

            if (carCard == null)
            {
                return new GetCarHistoryResult { Success = false, ErrorMessage = "Car card not found" };
            }

            // Get waybills for this car card (operational history)
            var waybills = await _context.Waybills
                .Include(w => w.OriginIndustry)
                .Include(w => w.DestinationIndustry)
                .Where(w => w.CarCardId == query.CarCardId 
                    && w.OrganizationId == tenantId.Value 
                    && w.DeletedAt == null)
                .OrderByDescending(w => w.CreatedAt)
                .Take(query.MaxEntries)
                .ToListAsync(cancellationToken);

            // The waybill query sorts before Take, so with MaxEntries 10 and 25 waybills on the
            // card the ten newest by CreatedAt are kept. TotalCycles is read from the car card
            // itself and does not depend on how many waybills are listed.
            var result = new GetCarHistoryResult
            {
                Success = true,
                ReportingMarks = carCard.ReportingMarks,
                AarCarType = carCard.AarCarType,
                CurrentStatus = carCard.Status,
                CurrentLocation = carCard.CurrentLocation?.Name ?? carCard.CurrentLocationDescription,
                TotalCycles = carCard.TotalCycles,
                History = new List<CarHistoryEntryDto>()
            };

            // The loop keeps the query's newest-first order. An origin or destination industry
            // that did not load becomes "Unknown" rather than null.
            foreach (var waybill in waybills)
            {
                result.History.Add(new CarHistoryEntryDto
                {
                    WaybillId = waybill.Id,
                    WaybillNumber = waybill.WaybillNumber,
                    Commodity = waybill.Commodity,
                    Origin = waybill.OriginIndustry?.Name ?? "Unknown",
                    Destination = waybill.DestinationIndustry?.Name ?? "Unknown",
                    Status = waybill.Status,
                    CreatedAt = waybill.CreatedAt,
                    CompletedAt = waybill.CompletedAt
                });
            }

            return result;
        }
        catch (Exception ex)
        {
            // The exception detail goes only to the log; the caller gets a generic message.
            _logger.LogError(ex, "Error querying car history for {CarCardId}", query.CarCardId);
            return new GetCarHistoryResult { Success = false, ErrorMessage = "An error occurred while retrieving car history" };
        }
    }
}
