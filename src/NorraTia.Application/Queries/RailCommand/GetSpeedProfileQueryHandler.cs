/*
 * Builds the speed profile of one rolling stock for the current tenant. It confirms that the stock
 * belongs to the tenant and is not soft-deleted, then loads a decoder configuration for it. The
 * stored speed-profile JSON is parsed into forward and reverse step lists, each sorted by step. It
 * returns null when there is no tenant or no matching stock. In every other case it returns a DTO,
 * marked uncalibrated when the JSON is missing, fails to parse, or yields no readable steps.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Application.Queries.RailCommand;

public class GetSpeedProfileQueryHandler : IQueryHandler<GetSpeedProfileQuery, SpeedProfileDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetSpeedProfileQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<SpeedProfileDto?> HandleAsync(GetSpeedProfileQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // Without a tenant the result is null, the same as for an unknown stock, so callers cannot
        // tell the two cases apart.
        if (!tenantId.HasValue)
        {
            return null;
        }

        // Verify the rolling stock belongs to the current tenant
        var rollingStock = await _context.RollingStocks
            .FirstOrDefaultAsync(rs => rs.Id == query.RollingStockId 
                && rs.OrganizationId == tenantId.Value 
                && rs.DeletedAt == null, cancellationToken);

        // Stock owned by another organization also lands here, so it looks exactly like stock that
        // does not exist.
        if (rollingStock == null)
        {
            return null;
        }

        // Get the decoder configuration for this rolling stock
        var decoderConfig = await _context.DecoderConfigurations
            .Where(dc => dc.RollingStockId == query.RollingStockId && dc.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // The null-conditional covers both a missing configuration row and a row whose JSON is
        // null. The query has no ordering, so if several live configurations exist, the one picked
        // is not fixed.
        if (decoderConfig?.JmriSpeedProfileJson == null)
        {
            return new SpeedProfileDto
            {
                RollingStockId = rollingStock.Id,
                IsCalibrated = false,
                ForwardSteps = new List<SpeedStepDto>(),
                ReverseSteps = new List<SpeedStepDto>()
            };
        }

        var forwardSteps = new List<SpeedStepDto>();
        var reverseSteps = new List<SpeedStepDto>();

        try
        {
            // A JsonException from parsing is caught below and turned into an uncalibrated
            // profile.
            using var doc = JsonDocument.Parse(decoderConfig.JmriSpeedProfileJson);
            var root = doc.RootElement;

            if (root.TryGetProperty("speeds", out var speeds))
            {
                foreach (var speedProperty in speeds.EnumerateObject())
                {
                    // Keys of the "speeds" object are step numbers written as strings, and
                    // non-integer keys are skipped. For example,
                    // {"speeds":{"1":{"forward":2.5},"x":{}}} yields a single forward step 1 at
                    // 2.5 and no reverse steps.
                    if (int.TryParse(speedProperty.Name, out int step))
                    {
                        // Each direction is read on its own, so a step can appear in one list and
                        // not the other. StoppingMm is never filled from the JSON.
                        if (speedProperty.Value.TryGetProperty("forward", out var forward) && forward.TryGetDecimal(out decimal forwardSpeed))
                        {
                            forwardSteps.Add(new SpeedStepDto
                            {
                                Step = step,
                                ScaleMph = forwardSpeed,
                                StoppingMm = 0
                            });
                        }
                        
                        if (speedProperty.Value.TryGetProperty("reverse", out var reverse) && reverse.TryGetDecimal(out decimal reverseSpeed))
                        {
                            reverseSteps.Add(new SpeedStepDto
                            {
                                Step = step,
                                ScaleMph = reverseSpeed,
                                StoppingMm = 0
                            });
                        }
                    }
                }
            }
        }
        catch (JsonException)
        {
            return new SpeedProfileDto
            {
                RollingStockId = rollingStock.Id,
                IsCalibrated = false,
                ForwardSteps = new List<SpeedStepDto>(),
                ReverseSteps = new List<SpeedStepDto>()
            };
        }

        // Object properties are enumerated in document order, so the sort is needed. Keys "10","2"
        // end up as steps 2, 10 because Step is an int. IsCalibrated is true when either list has
        // at least one step.
        return new SpeedProfileDto
        {
            RollingStockId = rollingStock.Id,
            IsCalibrated = forwardSteps.Count > 0 || reverseSteps.Count > 0,
            ForwardSteps = forwardSteps.OrderBy(s => s.Step).ToList(),
            ReverseSteps = reverseSteps.OrderBy(s => s.Step).ToList()
        };
    }
}
