/*
 * Computes integer costs, one estimated from a photo count and one from a confidence value.
 */
namespace NorraTia.Application.Services;

public interface IVisionCostService
{
    int EstimateBatchCost(int photoCount);

    int CalculatePhotoCost(decimal confidence);
}
