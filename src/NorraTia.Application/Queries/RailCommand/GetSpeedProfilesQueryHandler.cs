/*
 * Batch form of the single speed-profile lookup. It cleans the requested ids and keeps only stock
 * that the current tenant owns and that is not deleted. It then loads the decoder configurations
 * of that stock in one query and builds one profile per remaining id. Requested ids that fail the
 * ownership check are dropped, not returned as uncalibrated, so the result can be shorter than the
 * request. ParseSpeedProfile turns stored JSON into steps, and CreateUncalibratedProfile supplies
 * the empty profile used when there is no JSON or it cannot be parsed.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Application.Queries.RailCommand;

public class GetSpeedProfilesQueryHandler : IQueryHandler<GetSpeedProfilesQuery, List<SpeedProfileDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetSpeedProfilesQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<SpeedProfileDto>> HandleAsync(GetSpeedProfilesQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
        {
            return new List<SpeedProfileDto>();
        }

        // Empty ids and duplicates are removed before querying. For example, [a, a, Empty, b]
        // becomes [a, b].
        var rollingStockIds = query.RollingStockIds.Where(id => id != Guid.Empty).Distinct().ToList();

        if (rollingStockIds.Count == 0)
        {
            return new List<SpeedProfileDto>();
        }

        // Verify rolling stocks belong to the current tenant
        var rollingStockIdSet = await _context.RollingStocks
            .Where(rs => rollingStockIds.Contains(rs.Id) 
                && rs.OrganizationId == tenantId.Value 
                && rs.DeletedAt == null)
            .Select(rs => rs.Id)
            .ToListAsync(cancellationToken);

        // Returning here skips the configuration query when none of the ids passed the tenant
        // check.
        if (rollingStockIdSet.Count == 0)
        {
            return new List<SpeedProfileDto>();
        }

        // Get decoder configurations for the rolling stocks
        var decoderConfigs = await _context.DecoderConfigurations
            .Where(dc => rollingStockIdSet.Contains(dc.RollingStockId) && dc.DeletedAt == null)
            .Select(dc => new { dc.RollingStockId, dc.JmriSpeedProfileJson })
            .ToListAsync(cancellationToken);

        // Group by rolling stock ID (take first decoder config for each rolling stock)
        var speedProfileByStock = decoderConfigs
            .GroupBy(dc => dc.RollingStockId)
            .ToDictionary(g => g.Key, g => g.First().JmriSpeedProfileJson);

        // The output follows rollingStockIdSet, which has no ordering applied, so it need not
        // match the order of query.RollingStockIds.
        return rollingStockIdSet.Select(id =>
        {
            // speedProfileJson stays null both when a stock has no configuration and when its
            // configuration holds no JSON. Either case gives an uncalibrated profile.
            speedProfileByStock.TryGetValue(id, out var speedProfileJson);
            return speedProfileJson != null 
                ? ParseSpeedProfile(id, speedProfileJson) 
                : CreateUncalibratedProfile(id);
        }).ToList();
    }

    /// <summary>
    /// Reads integer-keyed entries under "speeds" and keeps each decimal "forward" or "reverse"
    /// value as a step for that direction, with StoppingMm left at 0.
    /// </summary>
    private static SpeedProfileDto ParseSpeedProfile(Guid rollingStockId, string speedProfileJson)
    {
        var forwardSteps = new List<SpeedStepDto>();
        var reverseSteps = new List<SpeedStepDto>();

        try
        {
            using var doc = JsonDocument.Parse(speedProfileJson);
            var root = doc.RootElement;

            if (root.TryGetProperty("speeds", out var speeds))
            {
                foreach (var speedProperty in speeds.EnumerateObject())
                {
                    if (int.TryParse(speedProperty.Name, out int step))
                    {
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
            // Only JsonException is caught, so text that cannot be parsed gives the same result as
            // having no profile at all.
            return CreateUncalibratedProfile(rollingStockId);
        }

        // Sorting by the int Step gives numeric order, so keys "10","2" become steps 2, 10.
        return new SpeedProfileDto
        {
            RollingStockId = rollingStockId,
            IsCalibrated = forwardSteps.Count > 0 || reverseSteps.Count > 0,
            ForwardSteps = forwardSteps.OrderBy(s => s.Step).ToList(),
            ReverseSteps = reverseSteps.OrderBy(s => s.Step).ToList()
        };
    }

    /// <summary>
    /// Uncalibrated profiles always carry empty lists rather than null ones.
    /// </summary>
    private static SpeedProfileDto CreateUncalibratedProfile(Guid rollingStockId)
    {
        return new SpeedProfileDto
        {
            RollingStockId = rollingStockId,
            IsCalibrated = false,
            ForwardSteps = new List<SpeedStepDto>(),
            ReverseSteps = new List<SpeedStepDto>()
        };
    }
}
