using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.RailCommand.Routes;
using NorraTia.Domain.RailCommand.Safety;
using NorraTia.Domain.RailCommand.Trains;
using NorraTia.Domain.Topology.Algorithms;
using NorraTia.Infrastructure.Extensions;
using NorraTia.Infrastructure.Services.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// DI wiring for the Desktop's in-process operations pipeline, so segment block and
/// train-handoff decisions run through the shared application and infrastructure services.
/// </summary>
public static class DesktopOpsReadPipeline
{
    /// <summary>
    /// Registers the graph services, the interlocking, route, train-handoff and train-view services,
    /// the in-memory event store, the null and simulator adapters, the authority-gated hardware
    /// adapter, the operations engine, the occupancy and external state-delta ingresses with
    /// their producers, and the event subscriber service.
    /// </summary>
    public static IServiceCollection AddDesktopOpsReadPipeline(this IServiceCollection services)
    {
        // Fails at startup on a null collection instead of later, at the first resolve.
        ArgumentNullException.ThrowIfNull(services);

        // Graph services go in first because the interlocking and handoff services below run over
        // the layout graph.
        services.AddGraphServices();

        // Stateless evaluators are singletons; the train services that follow are scoped, so a
        // singleton must never take one of them as a dependency.
        services.AddSingleton<IInterlockingKernel, InterlockingKernel>();
        services.AddSingleton<ITrainDescriptionMatcher, TrainDescriptionMatcher>();
        services.AddSingleton<ITrainHandoffEngine, TrainHandoffEngine>();
        // The route request's pathfinder and route manager (the CTC panel's entry-exit routes).
        services.AddSingleton<IRoutePathfinder, DijkstraPathfinder>();
        services.AddSingleton<IRouteManager, RouteManager>();
        services.AddScoped<ITrainGatingService, TrainGatingService>();
        services.AddScoped<ITrainViewAssembler, TrainViewAssembler>();
        services.AddScoped<ITrainAuthorityEvaluator, TrainAuthorityEvaluator>();
        services.AddScoped<ITrainIdentityResolver, TrainIdentityResolver>();
        services.AddScoped<ITrainForRollingStockResolver, TrainForRollingStockResolver>();

        // Events live only in process memory, so they are lost when the application closes.
        services.AddSingleton<IEventStore, InMemoryEventStore>();
        // The null and simulator adapters are registered by concrete type so the gated hardware
        // adapter can resolve them directly.
        services.AddSingleton<NullAdapter>();
        services.AddSingleton<SimulatorAdapter>();
        services.AddSingleton<IHardwareAdapter, RuntimeAuthorityGatedHardwareAdapter>();
        services.AddSingleton<OperationsEngine>();
        // Callers of IOperationsEngine get the single-session wrapper; the inner OperationsEngine
        // is shared as one singleton, so the wrapper and any direct resolver see the same
        // instance.
        services.AddSingleton<IOperationsEngine>(sp => new SingleSessionOperationsEngine(
            sp.GetRequiredService<OperationsEngine>(),
            sp.GetRequiredService<ILogger<SingleSessionOperationsEngine>>()));
        // Ingresses are singletons so the producers below and every consumer share one queue.
        services.AddSingleton<IRawOccupancyIngress, RawOccupancyIngress>();
        services.AddSingleton<IExternalStateDeltaIngress, ExternalStateDeltaIngress>();
        // Scoped like the other train services it uses, so it must be resolved inside a scope.
        services.AddScoped<ITrainHandoffService, TrainHandoffService>();
        services.AddSingleton<OccupancyInferenceProducer>();
        services.AddSingleton<ExternalStateDeltaProducer>();
        services.AddSingleton<Ue5EventSubscriberService>();

        return services;
    }
}
