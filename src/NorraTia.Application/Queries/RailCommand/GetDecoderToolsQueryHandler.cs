/*
 * Builds the current tenant's rolling stock list with DCC decoder details and flags DCC addresses
 * shared by more than one item. Non-deleted decoder configurations and rolling stock are loaded in
 * two queries and joined in memory by rolling stock id. Address counts then feed the summary
 * totals. With no current tenant, an empty result is returned.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetDecoderToolsQueryHandler : IQueryHandler<GetDecoderToolsQuery, DecoderToolsResultDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetDecoderToolsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<DecoderToolsResultDto> HandleAsync(GetDecoderToolsQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (tenantId is null)
            return new DecoderToolsResultDto();

        var decoders = await _context.DecoderConfigurations
            .Where(d => d.OrganizationId == tenantId.Value && d.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Where several configurations share a RollingStockId, only the first one loaded is kept;
        // no ordering is applied, so which one wins is not fixed.
        var decoderMap = decoders
            .GroupBy(d => d.RollingStockId)
            .ToDictionary(g => g.Key, g => g.First());

        var rollingStocks = await _context.RollingStocks
            .Where(r => r.OrganizationId == tenantId.Value && r.DeletedAt == null)
            .Select(r => new
            {
                r.Id,
                RoadName = r.RoadName ?? "",
                RoadNumber = r.RoadNumber ?? "",
                ReportingMark = r.ReportingMark ?? "",
                Name = r.Name ?? "",
                r.Type,
                r.DccAddress, r.DecoderManufacturer, r.DecoderModel, r.WheelArrangement, r.Manufacturer
            })
            .OrderBy(r => r.RoadName).ThenBy(r => r.RoadNumber)
            .ToListAsync(cancellationToken);

        var items = rollingStocks.Select(r =>
        {
            decoderMap.TryGetValue(r.Id, out var decoder);
            // Values on the rolling stock win; the configuration fills in only where they are
            // null. A missing configuration leaves decoder null, so the decoder-only fields come
            // out null.
            return new DecoderToolsItemDto
            {
                Id = r.Id,
                RoadName = r.RoadName,
                RoadNumber = r.RoadNumber,
                ReportingMark = r.ReportingMark,
                Name = r.Name,
                Type = r.Type,
                DccAddress = r.DccAddress,
                DecoderManufacturer = r.DecoderManufacturer ?? decoder?.DecoderFamily,
                DecoderModel = r.DecoderModel ?? decoder?.DecoderModel,
                DecoderFamily = decoder?.DecoderFamily,
                DecoderComment = decoder?.DecoderComment,
                SpeedStepMode = decoder?.SpeedStepMode.ToString(),
                WheelArrangement = r.WheelArrangement,
                Manufacturer = r.Manufacturer,
            };
        }).ToList();

        // Find duplicate addresses
        var withAddress = items.Where(i => !string.IsNullOrEmpty(i.DccAddress)).ToList();
        // Addresses are compared as exact strings, so "3" and "03" count as different addresses.
        var grouped = withAddress.GroupBy(i => i.DccAddress!).ToList();
        // Example: addresses 3, 3 and 7 give groups {3: two items, 7: one item}, so the set is
        // {3}.
        var duplicateAddresses = grouped.Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();

        // Each DTO is copied with its duplicate flag set, leaving the earlier items unchanged.
        var result = items.Select(i => i with
        {
            HasDuplicateAddress = !string.IsNullOrEmpty(i.DccAddress) && duplicateAddresses.Contains(i.DccAddress),
        }).ToList();

        // For addresses 3, 3 and 7, TotalDcc is 3, UniqueAddresses is 2 and DuplicateAddresses is
        // 1, which counts addresses rather than items.
        return new DecoderToolsResultDto
        {
            Items = result,
            TotalDcc = withAddress.Count,
            WithoutAddress = items.Count - withAddress.Count,
            UniqueAddresses = grouped.Count,
            DuplicateAddresses = grouped.Count(g => g.Count() > 1),
        };
    }
}
