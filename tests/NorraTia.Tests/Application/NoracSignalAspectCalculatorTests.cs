/*
 * Checks that with the route locked and a two-head signal, a next aspect of FYG or GYG makes the
 * NORAC calculator return YG with a 45 mph limit.
 */
using NorraTia.Application.Services.Signaling;

namespace NorraTia.Tests.Application;

public class NoracSignalAspectCalculatorTests
{
    [Theory]
    [InlineData("FYG")]
    [InlineData("GYG")]
    public void Straight_signal_before_a_diverging_medium_aspect_shows_Approach_Medium(string nextAspect)
    {
        var result = new NoracSignalAspectCalculator().Calculate(new SignalCalculationContext
        {
            IsRouteLocked = true,
            NextSignalAspectCode = nextAspect,
            NumberOfHeads = 2,
        });

        Assert.Equal("YG", result.AspectCode);
        Assert.Equal(45, result.MaxSpeedMph);
    }
}
