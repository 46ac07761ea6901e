/*
 * Runs one manufacturing cycle for a layout. Each enabled, undeleted recipe chain belonging to the
 * organization is turned into its standing supply and demand. That is published as a loading-point
 * state event and recorded as a chain outcome. After the loop, a single cycle-completed event
 * carries all the outcomes, and every event is appended to the event store in one call.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Services.RailCommand.Manufacturing;

/// <summary>
/// <see cref="IManufacturingExecutionService"/>. Ports the V1
/// recipe-chain algorithm onto the V2 ledger; resolves node→industry via the
/// <see cref="IIndustryNodeResolver"/> seam.
/// </summary>
public sealed class ManufacturingExecutionService : IManufacturingExecutionService
{
    private readonly IApplicationDbContext _db;
    private readonly IEventStore _eventStore;
    private readonly IIndustryNodeResolver _industryResolver;
    private readonly ILogger<ManufacturingExecutionService> _logger;

    /// <summary>Initializes a new instance.</summary>
    public ManufacturingExecutionService(
        IApplicationDbContext db,
        IEventStore eventStore,
        IIndustryNodeResolver industryResolver,
        ILogger<ManufacturingExecutionService> logger)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _eventStore = eventStore ?? throw new ArgumentNullException(nameof(eventStore));
        _industryResolver = industryResolver ?? throw new ArgumentNullException(nameof(industryResolver));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public async Task<ManufacturingCycleResult> ExecuteCycleAsync(
        Guid layoutId,
        Guid organizationId,
        long cycleOrdinal,
        CancellationToken cancellationToken = default)
    {
        if (layoutId == Guid.Empty)
        {
            throw new ArgumentException("LayoutId is required.", nameof(layoutId));
        }

        if (organizationId == Guid.Empty)
        {
            throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        }

        // Chains are only read to build recipes, hence AsNoTracking. Filtering on both layout and
        // organization keeps other tenants' chains out of this cycle.
        IReadOnlyList<ManufacturingChain> chains = await _db.ManufacturingChains.AsNoTracking()
            .Where(c => c.LayoutId == layoutId && c.OrganizationId == organizationId && c.IsEnabled && c.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var events = new List<OperationsEvent>();
        var outcomes = new List<ManufacturingChainOutcome>();
        foreach (ManufacturingChain chain in chains)
        {
            var recipe = chain.ToRecipe();
            IReadOnlyDictionary<Guid, decimal> produced = recipe.StandingSupply();
            IReadOnlyDictionary<Guid, decimal> demand = recipe.StandingDemand();
            // A chain with neither supply nor demand emits no event and no outcome. It is still
            // counted in the result, because that count comes from chains.Count.
            if (produced.Count == 0 && demand.Count == 0)
            {
                continue;
            }

            // Null when the loading point isn't wired to a placed industry —
            // the consumer applies node-only state.
            Guid? industryId = await _industryResolver.ResolveEconomyIndustryIdAsync(chain.GraphNodeId, cancellationToken);
            if (industryId is null)
            {
                _logger.LogWarning(
                    "Recipe chain {ChainId} at node {NodeId} resolves to no EconomyIndustry; emitting node-only freight state.",
                    chain.Id, chain.GraphNodeId);
            }

            // Supply and Demand are copied into new dictionaries so the serialized payload does
            // not hold the recipe's read-only instances.
            var state = new LoadingPointStateEventPayload
            {
                GraphNodeId = chain.GraphNodeId,
                IndustryId = industryId,
                Supply = new Dictionary<Guid, decimal>(produced),
                Demand = new Dictionary<Guid, decimal>(demand),
            };

            events.Add(OperationsEvent.Create(
                layoutId,
                organizationId,
                OperationsEventType.LoadingPointStateSet,
                sourceNodeId: chain.GraphNodeId,
                eventData: JsonSerializer.Serialize(state)));

            // Executed is always false here, and Shortfalls carries the full standing demand
            // rather than any consumed remainder.
            outcomes.Add(new ManufacturingChainOutcome
            {
                ChainId = chain.Id,
                GraphNodeId = chain.GraphNodeId,
                Executed = false,
                Produced = new Dictionary<Guid, decimal>(produced),
                Shortfalls = new Dictionary<Guid, decimal>(demand),
            });
        }

        // The envelope is built even when no chain produced an outcome, so each cycle ends with
        // exactly one ManufacturingCycleCompleted event carrying the caller's ordinal.
        var envelope = new EconomyCycleEventPayload
        {
            CycleOrdinal = cycleOrdinal,
            LayoutId = layoutId,
            Outcomes = outcomes,
        };
        events.Add(OperationsEvent.Create(
            layoutId,
            organizationId,
            OperationsEventType.ManufacturingCycleCompleted,
            sourceNodeId: null,
            eventData: JsonSerializer.Serialize(envelope)));

        // Appending only after the loop means nothing is stored if resolution or serialization
        // throws partway through.
        await _eventStore.AppendAsync(events, cancellationToken);

        // For example, three loaded chains with one empty chain give a chain count of 3 and 3
        // events: two state events plus the envelope.
        return new ManufacturingCycleResult(cycleOrdinal, chains.Count, events.Count);
    }
}
