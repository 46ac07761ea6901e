using Microsoft.Extensions.DependencyInjection;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Extensions;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.RailCommand;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.RailCommand.Safety;
using NorraTia.Domain.RailCommand.State;
using NorraTia.Infrastructure.Services.RailCommand;

namespace NorraTia.Tests.Application;

public class AddApplicationTests
{
    private static ServiceProvider BuildProvider()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddApplication();
        services.AddSingleton<ITrackLibraryCatalog>(TrackLibraryCatalog.CreateFromSnapshot(new[]
        {
            new TrackLibraryPieceDto { Code = "HO-1", Manufacturer = "Atlas", ProductLine = "Code 83", Scale = "HO", PartNumber = "540", DisplayName = "Straight 9in", PieceType = "Straight" },
            new TrackLibraryPieceDto { Code = "N-1", Manufacturer = "Kato", ProductLine = "Unitrack", Scale = "N", PartNumber = "20-000", DisplayName = "Straight 248mm", PieceType = "Straight" },
        }));
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task AddApplication_wires_the_dispatcher_and_the_scanned_handlers()
    {
        using var provider = BuildProvider();
        using var scope = provider.CreateScope();

        Assert.Same(scope.ServiceProvider.GetRequiredService<IDispatcher>(), scope.ServiceProvider.GetRequiredService<IQueryDispatcher>());
        var pieces = await scope.ServiceProvider
            .GetRequiredService<NorraTia.SharedKernel.IQueryHandler<GetTrackLibraryQuery, List<TrackLibraryPieceDto>>>()
            .HandleAsync(new GetTrackLibraryQuery { Scale = "HO" });

        Assert.Equal("HO-1", Assert.Single(pieces).Code);
    }

    [Fact]
    public void Signal_pipeline_steps_aspects_back_from_the_end_and_recomputes_the_signals_behind_an_occupied_block()
    {
        using var provider = BuildProvider();
        var pipeline = provider.GetRequiredService<ISignalAspectPipeline>();
        Guid[] blocks = { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
        Guid[] signals = { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
        var placements = Enumerable.Range(0, 4).ToDictionary(i => signals[i], i =>
            new SignalPlacement(signals[i], blocks[i], i < 3 ? signals[i + 1] : null, "BR_4ASPECT"));
        var topology = new LayoutTopology(new(), new(), signalPlacements: placements);
        var state = LayoutState.Empty(Guid.NewGuid(), Guid.NewGuid());
        foreach (var block in blocks) state.EnsureBlock(block);
        state.SetRoute(Guid.NewGuid(), Array.Empty<Guid>(), blocks);

        pipeline.RecomputeAll(state, topology);
        Assert.Equal(new[] { "G", "YY", "Y", "R" }, signals.Select(s => state.Signals[s].AspectCode));

        state.Blocks[blocks[2]].Occupy(Guid.NewGuid());
        pipeline.RecomputeAffected(state, topology, new HashSet<Guid> { blocks[2] });
        Assert.Equal(new[] { "YY", "Y", "R", "R" }, signals.Select(s => state.Signals[s].AspectCode));
        Assert.True(state.Signals[signals[2]].IsStop);
    }
}
