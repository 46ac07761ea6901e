using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Services.Simulation;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// A speed calibration run times a train between two blocks at each DCC step and averages the
/// passes into a speed map.
/// </summary>
public class SpeedCalibrationServiceTests
{
    [Fact]
    public void Two_timed_passes_at_one_step_average_into_the_forward_speed_map()
    {
        var layout = Guid.NewGuid();
        var service = new SpeedCalibrationService(NullLogger<SpeedCalibrationService>.Instance, null!);
        var run = service.StartCalibrationRun(layout, new CalibrationRunRequest
        {
            TrainId = Guid.NewGuid(), StartBlockId = "B1", EndBlockId = "B2", BlockDistanceFeet = 10m,
            StartStep = 10, EndStep = 10, StepIncrement = 1, PassesPerStep = 2
        });
        var t0 = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        service.RecordTransit(layout, run.Id, "B1", t0);
        service.RecordTransit(layout, run.Id, "B2", t0.AddSeconds(2));   // 10 ft in 2 s ≈ 3.41 MPH
        service.RecordTransit(layout, run.Id, "B1", t0.AddSeconds(10));
        service.RecordTransit(layout, run.Id, "B2", t0.AddSeconds(14));  // 10 ft in 4 s ≈ 1.70 MPH
        var result = service.CompleteCalibrationRun(layout, run.Id);

        Assert.Equal(2, result.MeasurementCount);
        Assert.Equal(2.557m, Math.Round(result.ForwardSpeedMap[10], 3));
        Assert.Empty(result.ReverseSpeedMap);
        Assert.Throws<InvalidOperationException>(() => service.CompleteCalibrationRun(layout, run.Id));
    }
}
