/*
 * Supplies landing-page data: aggregate stats and a list of demo wires, with maxPosts defaulting
 * to ten.
 */
using NorraTia.Application.DTOs.Landing;
using NorraTia.Application.DTOs.Social;

namespace NorraTia.Application.Services;

public interface ILandingDataService
{
    Task<LandingStatsDto> GetStatsAsync(CancellationToken cancellationToken = default);

    Task<List<WireDto>> GetDemoPostsAsync(int maxPosts = 10, CancellationToken cancellationToken = default);
}
