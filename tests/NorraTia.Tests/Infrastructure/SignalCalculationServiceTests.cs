/*
 * Checks that CalculateABS ignores occupancy of the block leading into a signal. The graph runs
 * behind, then signal, then ahead, then beyond, and with only behind occupied the single signal's
 * aspect must be Clear.
 */
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Infrastructure.Services.RailCommand;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// ABS aspects computed by SignalCalculationService over a directed signal graph.
/// </summary>
public class SignalCalculationServiceTests
{
    [Fact]
    public void A_train_in_the_block_behind_a_signal_does_not_set_it_to_stop()
    {
        var (behind, ahead, beyond, signal) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var blocks = new[] { new BlockNode(behind, Guid.NewGuid(), "1"), new BlockNode(ahead, Guid.NewGuid(), "2"), new BlockNode(beyond, Guid.NewGuid(), "3") };
        var edges = new[] { new SignalEdge(behind, signal), new SignalEdge(signal, ahead), new SignalEdge(ahead, beyond) };

        // The occupancy map lists only behind as occupied, and ahead and beyond are absent from
        // it.
        var result = new SignalCalculationService().CalculateABS(
            [new SignalNode(signal, Guid.NewGuid(), "3")], blocks, edges, new Dictionary<Guid, bool> { [behind] = true });

        Assert.Equal(SignalAspect.Clear, result.Single().CalculatedAspect);
    }
}
