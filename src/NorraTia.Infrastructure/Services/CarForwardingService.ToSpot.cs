/*
 * Lists a layout's cars that are loaded or loading and sit on a waybill, each with a destination
 * name. One query reads the layout's non-deleted waybills that name a car and have a non-deleted
 * step matching the current step number, together with their steps and industries. A second query
 * loads those cars by id. Each waybill that passes becomes its own row, so a car on two such
 * waybills appears twice.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services;

// GetCarsToSpotAsync as CarForwardingService.6.cs writes it (there named GetCarsOnLayoutAsync);
// that file is an older copy of the class kept out of the build.
public partial class CarForwardingService : ICarForwardingService
{
    public async Task<List<CarCardWithWaybill>> GetCarsToSpotAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        var waybills = await _context.Waybills
            .Include(w => w.OriginIndustry)
            .Include(w => w.DestinationIndustry)
            .Include(w => w.Steps).ThenInclude(s => s.OriginIndustry)
            .Include(w => w.Steps).ThenInclude(s => s.DestinationIndustry)
            .Where(w => w.LayoutId == layoutId
                     && w.CarCardId != null
                     && w.DeletedAt == null
                     && w.Steps.Any(s => s.StepNumber == w.CurrentStepNumber && s.DeletedAt == null))
            .ToListAsync(cancellationToken);

        // Distinct keeps the id list for the car query short; the cars come back keyed by id so
        // each waybill can find its car.
        var carCardIds = waybills
            .Where(w => w.CarCardId.HasValue)
            .Select(w => w.CarCardId!.Value)
            .Distinct()
            .ToList();

        var loadedCars = await _context.CarCards
            .Where(c => carCardIds.Contains(c.Id) && c.DeletedAt == null)
            .ToDictionaryAsync(c => c.Id, cancellationToken);

        var results = new List<CarCardWithWaybill>();
        foreach (var waybill in waybills)
        {
            if (!waybill.CarCardId.HasValue) continue;
            // A waybill is skipped when its car is deleted or not found, or when the car is
            // neither Loaded nor Loading.
            if (!loadedCars.TryGetValue(waybill.CarCardId.Value, out var car)) continue;
            if (car.Status != CarCardStatus.Loaded && car.Status != CarCardStatus.Loading) continue;

            var currentStep = waybill.Steps.FirstOrDefault(s => s.StepNumber == waybill.CurrentStepNumber);
            string? destName;
            // A loaded current step names its own destination, else the waybill's destination. An
            // empty step names its destination, then its origin, then the waybill's origin, so an
            // empty step without a destination points at where the car loads.
            if (currentStep?.IsLoaded == true)
                destName = currentStep?.DestinationIndustry?.Name ?? waybill.DestinationIndustry?.Name;
            else
                destName = currentStep?.DestinationIndustry?.Name
                           ?? currentStep?.OriginIndustry?.Name
                           ?? waybill.OriginIndustry?.Name;

            // Rows from this method are never marked ready for pickup.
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
}
