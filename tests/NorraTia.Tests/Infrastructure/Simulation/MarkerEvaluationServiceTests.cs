using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Infrastructure.Services.Simulation;

namespace NorraTia.Tests.Infrastructure.Simulation;

/// <summary>
/// Braking in front of markers, worked in scale feet and seconds.
/// </summary>
public class MarkerEvaluationServiceTests
{
    [Fact]
    public void Braking_distance_at_30_mph_and_2_ft_per_s2_is_v_squared_over_2a()
    {
        var engine = new SimulationEngine(NullLogger<SimulationEngine>.Instance);
        var service = new MarkerEvaluationService(NullLogger<MarkerEvaluationService>.Instance, engine);

        // 30 mph is 44.01 ft/s, so 44.01² / (2 × 2) = 484.220025 ft.
        Assert.Equal(484.220025m, service.CalculateBrakingDistance(30, 2m));
    }
}
