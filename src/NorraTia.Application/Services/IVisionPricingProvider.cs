/*
 * Returns the current VisionPricingOptions asynchronously and takes no cancellation token.
 */
namespace NorraTia.Application.Services;

public interface IVisionPricingProvider
{
    Task<VisionPricingOptions> GetCurrentAsync();
}
