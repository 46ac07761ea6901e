/*
 * Lists loaded cars on a layout and builds a switch list for a train from waybills, each of which
 * must have a car card and a live step at its current step number. Both public methods load those
 * waybills, batch-load their non-deleted car cards, keep only Loaded or Loading cars and pick each
 * car's current destination industry by the same fallback rule. BuildSwitchListAsync also resolves
 * the layout's era and an optional allow-list of era-compatible car types, then filters cars by it
 * and by the train's commodity spec. It groups the remaining cars by destination industry and
 * commodity, and collects text diagnostics and counts along the way. All queries run one after
 * another on the shared context.
 */
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Constants;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

public class CarForwardingService(
    ApplicationDbContext context,
    IWaybillGeneratorService waybillGenerator,
    ILogger<CarForwardingService> logger) : ICarForwardingService
{
    /// <summary>
    /// Gives null when no layout id is passed or the layout is not found; otherwise it converts the
    /// stored layout era to RailroadEra by its underlying value.
    /// </summary>
    private async Task<RailroadEra?> ResolveRailroadEraAsync(Guid? layoutId, CancellationToken cancellationToken)
    {
        if (layoutId is null) return null;
        var layout = await context.Layouts.AsNoTracking()
            .Where(x => x.Id == layoutId.Value)
            .Select(x => new { Era = (LayoutEra?)x.RailroadEra })
            .FirstOrDefaultAsync(cancellationToken);
        return layout?.Era is null ? null : (RailroadEra)layout.Era.Value;
    }

    /// <summary>
    /// Returns null, meaning no restriction, when there is no layout, when
    /// EraCompatibilityFilter.ShouldApply says no, or when the compatible set is empty or covers
    /// every present type. For example, present {A, B, C} with A and B compatible yields {A, B},
    /// but if all three are compatible, or none are, it returns null.
    /// </summary>
    private async Task<IReadOnlySet<string>?> ResolveLegacyCompatibleTypeCodesAsync(
        Guid? layoutId,
        CancellationToken cancellationToken)
    {
        if (layoutId is null) return null;

        var layout = await context.Layouts.AsNoTracking()
            .Where(x => x.Id == layoutId.Value)
            .Select(x => new
            {
                x.RailroadEra,
                x.AllowLegacyCarCompatibility
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (layout is null) return null;
        if (!EraCompatibilityFilter.ShouldApply(layout.RailroadEra, layout.AllowLegacyCarCompatibility))
            return null;

        // Only customer-account car cards on this layout are considered, as distinct type codes.
        var present = await context.CarCards.AsNoTracking()
            .Where(c => c.LayoutId == layoutId.Value && c.AccountType == CarAccountType.Customer)
            .Select(c => c.Type)
            .Distinct()
            .ToListAsync(cancellationToken);

        var compatible = present
            .Where(code => CarEraCatalog.IsCompatibleWithEra(code, (RailroadEra)layout.RailroadEra))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return compatible.Count > 0 && compatible.Count != present.Count ? compatible : null;
    }

    /// <summary>
    /// Each result has IsReadyForPickup set to false, and DestinationName may be null when no
    /// industry is found.
    /// </summary>
    public async Task<List<CarCardWithWaybill>> GetCarsOnLayoutAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        // A waybill qualifies only if it has a car card, is not deleted and has a non-deleted step
        // whose number equals its CurrentStepNumber.
        var waybills = await context.Waybills
            .Include(w => w.OriginIndustry)
            .Include(w => w.DestinationIndustry)
            .Include(w => w.Steps).ThenInclude(s => s.OriginIndustry)
            .Include(w => w.Steps).ThenInclude(s => s.DestinationIndustry)
            .Where(w => w.LayoutId == layoutId
                     && w.CarCardId != null
                     && w.DeletedAt == null
                     && w.Steps.Any(s => s.StepNumber == w.CurrentStepNumber && s.DeletedAt == null))
            .ToListAsync(cancellationToken);

        // Distinct is needed because several waybills may point at the same car, and the ids feed
        // a single batched car query.
        var carCardIds = waybills
            .Where(w => w.CarCardId.HasValue)
            .Select(w => w.CarCardId!.Value)
            .Distinct()
            .ToList();

        // Deleted cars are left out of the dictionary, so their waybills are skipped further down.
        var loadedCars = await context.CarCards
            .Where(c => carCardIds.Contains(c.Id) && c.DeletedAt == null)
            .ToDictionaryAsync(c => c.Id, cancellationToken);

        var results = new List<CarCardWithWaybill>();
        foreach (var waybill in waybills)
        {
            if (!waybill.CarCardId.HasValue) continue;
            if (!loadedCars.TryGetValue(waybill.CarCardId.Value, out var car)) continue;
            if (car.Status != CarCardStatus.Loaded && car.Status != CarCardStatus.Loading) continue;

            var currentStep = waybill.Steps.FirstOrDefault(s => s.StepNumber == waybill.CurrentStepNumber);
            string? destName;
            // For a loaded step the car heads to the step's destination, falling back to the
            // waybill's destination. Otherwise the fallback runs step destination, then step
            // origin, then waybill origin; an empty step with only OriginIndustry "Mill" gives
            // "Mill".
            if (currentStep?.IsLoaded == true)
                destName = currentStep?.DestinationIndustry?.Name ?? waybill.DestinationIndustry?.Name;
            else
                destName = currentStep?.DestinationIndustry?.Name
                           ?? currentStep?.OriginIndustry?.Name
                           ?? waybill.OriginIndustry?.Name;

            results.Add(new CarCardWithWaybill
            {
                CarCard = car,
                CurrentWaybill = waybill,
                DestinationName = destName,
                Commodity = waybill.Commodity,
                IsReadyForPickup = false
            });
        }

        return results;
    }

    public async Task<BuildSwitchListResult> BuildSwitchListAsync(
        Guid layoutId,
        Guid organizationId,
        Train train,
        CancellationToken cancellationToken = default)
    {
        var diagnostics = new List<string>();
        // Both lookups read the layout separately, and a null era later disables the
        // commodity-spec filter.
        var layoutEra = await ResolveRailroadEraAsync(layoutId, cancellationToken);
        var compatibleAllowList = await ResolveLegacyCompatibleTypeCodesAsync(layoutId, cancellationToken);
        // Active rolling-stock types are keyed case-insensitively by code and are used only for
        // the unknown-AAR-code diagnostic below.
        var availableTypes = await context.RollingStockTypes
            .AsNoTracking()
            .Where(x => x.IsActive)
            .ToDictionaryAsync(x => x.Code, StringComparer.OrdinalIgnoreCase, cancellationToken);

        var waybills = await context.Waybills
            .Include(w => w.OriginIndustry)
            .Include(w => w.DestinationIndustry)
            .Include(w => w.Steps).ThenInclude(s => s.OriginIndustry)
            .Include(w => w.Steps).ThenInclude(s => s.DestinationIndustry)
            .Where(w => w.LayoutId == layoutId
                     && w.CarCardId != null
                     && w.DeletedAt == null
                     && w.Steps.Any(s => s.StepNumber == w.CurrentStepNumber && s.DeletedAt == null))
            .ToListAsync(cancellationToken);

        var carCardIds = waybills.Where(w => w.CarCardId.HasValue).Select(w => w.CarCardId!.Value).Distinct().ToList();
        var carCards = await context.CarCards
            .Where(c => carCardIds.Contains(c.Id) && c.DeletedAt == null)
            .ToDictionaryAsync(c => c.Id, cancellationToken);

        var groups = new Dictionary<string, SwitchListGroup>();
        int carsReady = 0, carsFiltered = 0;

        foreach (var waybill in waybills)
        {
            if (!waybill.CarCardId.HasValue) continue;
            if (!carCards.TryGetValue(waybill.CarCardId.Value, out var car)) continue;
            // The era check runs before the status check, so an excluded car counts as filtered
            // whatever its status, but a diagnostic is written only for Loaded or Loading cars.
            if (EraCompatibilityFilter.IsExcluded(car.Type, allowOnly: compatibleAllowList))
            {
                carsFiltered++;
                if (car.Status == CarCardStatus.Loaded || car.Status == CarCardStatus.Loading)
                {
                    diagnostics.Add(
                        $"Car {car.ReportingMarks ?? car.AarMarkingCode ?? car.Type} (id {car.Id}) skipped — era-incompatible with layout RailroadEra {layoutEra}.");
                }
                continue;
            }
            if (car.Status != CarCardStatus.Loaded && car.Status != CarCardStatus.Loading)
            {
                carsFiltered++;
                continue;
            }

            var currentStep = waybill.Steps.FirstOrDefault(s => s.StepNumber == waybill.CurrentStepNumber);
            // Uses the same destination fallback as GetCarsOnLayoutAsync, but keeps the industry
            // entity because its Id is needed for grouping.
            var currentDestIndustry = currentStep?.IsLoaded == true
                ? currentStep?.DestinationIndustry ?? waybill.DestinationIndustry
                : currentStep?.DestinationIndustry ?? currentStep?.OriginIndustry ?? waybill.OriginIndustry;

            // A car with no resolvable destination counts as filtered and gets no diagnostic.
            if (currentDestIndustry is null) { carsFiltered++; continue; }

            // The commodity filter applies only when the layout has an era and the train has a
            // non-blank CommoditySpec, and it does nothing if tokenizing gives no tokens or no
            // filter is built.
            if (layoutEra is not null && !string.IsNullOrWhiteSpace(train.CommoditySpec))
            {
                var commods = CommoditySpecParser.Tokenize(train.CommoditySpec).ToList();
                if (commods.Count > 0)
                {
                    var orFilter = QueryFilterExtensions.EraClassMatchFilter(commods);
                    if (orFilter is not null)
                    {
                        var orEra = orFilter((RailroadEra)layoutEra);
                        if (!orEra.Matches(car.Type))
                        {
                            diagnostics.Add($"Car {car.ReportingMarks ?? car.AarMarkingCode ?? car.Type} (id {car.Id}) — era/class mismatch (no token matched).");
                            carsFiltered++;
                            continue;
                        }

                        // Every car that passes this filter gets a diagnostic, either naming the
                        // matched token or noting an inferred structured match.
                        if (orEra.MatchedToken is not null)
                        {
                            diagnostics.Add($"Car {car.ReportingMarks ?? car.AarMarkingCode ?? car.Type} (id {car.Id}) — matched commodity token '{orEra.MatchedToken}'.");
                        }
                        else
                        {
                            diagnostics.Add($"Car {car.ReportingMarks ?? car.AarMarkingCode ?? car.Type} (id {car.Id}) — structured class/category match (no distinguishing commodity token; inferred).");
                        }
                    }
                }
            }

            // The key joins industry id and commodity, such as "{id}|Coal". A null commodity
            // becomes an empty string, so null and "" commodities share a group.
            var key = $"{currentDestIndustry.Id}|{(waybill.Commodity ?? "")}";
            if (!groups.TryGetValue(key, out var group))
            {
                group = new SwitchListGroup
                {
                    IndustryId = currentDestIndustry.Id,
                    IndustryName = currentDestIndustry.Name,
                    Commodity = waybill.Commodity
                };
                groups[key] = group;
            }

            group.Cars.Add(car);
            carsReady++;

            // This check runs once per car, so a type with an unknown AAR code adds the same
            // message for every ready car of that type.
            if (availableTypes.TryGetValue(car.Type, out var descriptor) &&
                descriptor.AarAssignedCarTypeCode is not null &&
                !availableTypes.ContainsKey(descriptor.AarAssignedCarTypeCode))
            {
                diagnostics.Add($"Type code {descriptor.Code} references unknown AAR code {descriptor.AarAssignedCarTypeCode}.");
            }
        }

        // The summary message depends on whether any car was filtered out or there were no
        // candidate cars at all.
        if (carsReady == 0)
        {
            diagnostics.Add(carsFiltered > 0
                ? "No eligible loaded cars matched this era/class train ID."
                : "No loaded cars found on this layout.");
        }

        return new BuildSwitchListResult
        {
            Groups = groups.Values.ToList(),
            CarsReady = carsReady,
            CarsFiltered = carsFiltered,
            Diagnostics = diagnostics
        };
    }
}
