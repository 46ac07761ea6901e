/*
 * Returns decoder settings for the current tenant's requested rolling stock by running three
 * queries in turn: the stock, its active decoder assignments, then the profiles those assignments
 * reference. Assignment and profile data, when found, override the address, manufacturer and model
 * stored on the stock.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RailCommand;

public class GetDecoderConfigsQueryHandler
    : IQueryHandler<GetDecoderConfigsQuery, List<DecoderConfigDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetDecoderConfigsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<DecoderConfigDto>> HandleAsync(
        GetDecoderConfigsQuery query,
        CancellationToken cancellationToken = default)
    {
        // Without a current tenant nothing is queried and an empty list comes back.
        var tenantId = _tenantService.CurrentTenantId;
        if (tenantId is null)
            return new();

        // Empty ids are dropped and duplicates merged, so [a, a, Guid.Empty] becomes [a]; if
        // nothing remains, the database is never hit.
        var rollingStockIds = query.RollingStockIds
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();

        if (rollingStockIds.Count == 0)
            return new();

        // Ids that are missing, soft-deleted or owned by another organization are left out without
        // error, and no ordering is applied to the results.
        var rollingStocks = await _context.RollingStocks
            .Where(rs => rollingStockIds.Contains(rs.Id) && rs.OrganizationId == tenantId.Value && rs.DeletedAt == null)
            .Select(rs => new
            {
                rs.Id,
                rs.DccAddress,
                rs.DecoderManufacturer,
                rs.DecoderModel
            })
            .ToListAsync(cancellationToken);

        if (rollingStocks.Count == 0)
            return new();

        // Filtered on the requested ids rather than on the stock just loaded; assignments for
        // stock that did not load go unused below.
        var decoderAssignments = await _context.RollingStockDecoders
            .Where(d => rollingStockIds.Contains(d.RollingStockId) && d.OrganizationId == tenantId.Value && d.DeletedAt == null)
            .Select(d => new
            {
                d.RollingStockId,
                d.DecoderProfileId,
                d.DccAddress
            })
            .ToListAsync(cancellationToken);

        // Keeps one assignment per stock; if there are several, the first one returned wins, and
        // no ordering decides which.
        var decoderByStock = decoderAssignments
            .GroupBy(d => d.RollingStockId)
            .ToDictionary(g => g.Key, g => g.First());

        var decoderProfileIds = decoderAssignments
            .Select(d => d.DecoderProfileId)
            .Distinct()
            .ToList();

        // Soft-deleted profiles are absent here, so their assignments still supply the profile id
        // and address but keep the stock's own manufacturer and model.
        var profilesById = await _context.DecoderProfiles
            .Where(p => decoderProfileIds.Contains(p.Id) && p.DeletedAt == null)
            .Select(p => new { p.Id, p.Manufacturer, p.Name })
            .ToDictionaryAsync(p => p.Id, cancellationToken);

        return rollingStocks
            .Select(rs =>
            {
                Guid? decoderProfileId = null;
                // The stock's address is stored as text; a null or non-numeric value such as "abc"
                // gives 0, while "3" gives 3.
                var dccAddress = int.TryParse(rs.DccAddress, out var parsed) ? parsed : 0;
                var manufacturer = rs.DecoderManufacturer;
                var model = rs.DecoderModel;

                if (decoderByStock.TryGetValue(rs.Id, out var assignment))
                {
                    decoderProfileId = assignment.DecoderProfileId;
                    dccAddress = assignment.DccAddress;

                    if (profilesById.TryGetValue(assignment.DecoderProfileId, out var profile))
                    {
                        manufacturer = profile.Manufacturer;
                        model = profile.Name;
                    }
                }

                return new DecoderConfigDto
                {
                    RollingStockId = rs.Id,
                    DecoderProfileId = decoderProfileId,
                    DccAddress = dccAddress,
                    Manufacturer = manufacturer,
                    Model = model,
                    SpeedSteps = 128,
                    CvValues = new Dictionary<string, int>(),
                    FunctionLabels = new List<FunctionLabelDto>()
                };
            })
            .ToList();
    }
}
