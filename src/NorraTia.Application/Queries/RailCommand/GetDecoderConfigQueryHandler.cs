/*
 * Builds the decoder configuration for one rolling stock item owned by the current tenant, and
 * returns null when there is no tenant or the item is absent or soft-deleted. A non-deleted
 * decoder record, if present, supplies the profile id and DCC address, and its profile supplies
 * the manufacturer and model. Values missing there fall back to fields on the rolling stock
 * itself.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetDecoderConfigQueryHandler(IApplicationDbContext context, ITenantService tenantService) : IQueryHandler<GetDecoderConfigQuery, DecoderConfigDto?>
{
    public async Task<DecoderConfigDto?> HandleAsync(GetDecoderConfigQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = tenantService.CurrentTenantId;

        if (!tenantId.HasValue)
        {
            return null;
        }

        var rollingStock = await context.RollingStocks
            .FirstOrDefaultAsync(rs => rs.Id == query.RollingStockId && rs.OrganizationId == tenantId.Value && rs.DeletedAt == null, cancellationToken);

        if (rollingStock is null)
        {
            return null;
        }

        var decoder = await context.RollingStockDecoders
            .FirstOrDefaultAsync(d => d.RollingStockId == query.RollingStockId && d.DeletedAt == null, cancellationToken);

        string? manufacturer = null;
        string? model = null;
        Guid? decoderProfileId = null;

        if (decoder is not null)
        {
            decoderProfileId = decoder.DecoderProfileId;
            // A missing profile leaves manufacturer and model null, so the rolling-stock fallback
            // below fills them.
            var profile = await context.DecoderProfiles.FirstOrDefaultAsync(p => p.Id == decoder.DecoderProfileId, cancellationToken);
            if (profile is not null)
            {
                manufacturer = profile.Manufacturer;
                model = profile.Name;
            }
        }

        var dccAddress = 0;
        // The decoder's address wins even when the rolling stock's text address differs. Without a
        // decoder, text that is not an integer leaves the address at 0.
        if (decoder is not null)
        {
            dccAddress = decoder.DccAddress;
        }
        else if (int.TryParse(rollingStock.DccAddress, out var parsedAddress))
        {
            dccAddress = parsedAddress;
        }

        manufacturer ??= rollingStock.DecoderManufacturer;
        model ??= rollingStock.DecoderModel;

        return new DecoderConfigDto
        {
            RollingStockId = rollingStock.Id,
            DecoderProfileId = decoderProfileId,
            DccAddress = dccAddress,
            Manufacturer = manufacturer,
            Model = model,
            SpeedSteps = 128,
            CvValues = new Dictionary<string, int>(),
            FunctionLabels = []
        };
    }
}
