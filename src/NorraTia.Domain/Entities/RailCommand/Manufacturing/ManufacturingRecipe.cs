using System.Text.Json;
using System.Text.Json.Serialization;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Entities.RailCommand.Manufacturing;

/// <summary>
/// One quantified line of a station Manufacturing operation: a freight type and a
/// quantity, either fixed (<see cref="Quantity"/>) or node-scoped for variable lines
/// (<see cref="QuantityFormula"/>, decision 1.7).
/// </summary>
public sealed record FreightQuantity(
    Guid FreightTypeId,
    decimal? Quantity = null,
    string? QuantityFormula = null,
    ProductionRole? Role = null)
{
    /// <summary>
    /// Evaluates the formula through <paramref name="formulaResolver"/> when both are present;
    /// otherwise the fixed quantity (zero when null).
    /// </summary>
    public decimal Resolve(Func<string, decimal>? formulaResolver)
    {
        // A formula wins over a fixed quantity only when a resolver is supplied; without one a
        // formula-only line resolves to 0 and is then dropped by Aggregate.
        if (!string.IsNullOrWhiteSpace(QuantityFormula) && formulaResolver != null)
            return formulaResolver(QuantityFormula);
        return Quantity ?? 0m;
    }
}

/// <summary>
/// The typed three-list process a station hosts (the <see cref="StationRole.Manufacturing"/>
/// branch of decision 1.2). Parses the opaque JSON columns held on
/// <see cref="TrainmasterGraphNode"/> (GetListsJson / ReleaseListsJson /
/// ByproductListsJson — contents: quantified freight lines per decision 1.1) into a
/// shared, pure value type. One engine instance can execute any station by swapping
/// the recipe it is fed (decisions 1.8 / 3.10).
/// </summary>
public sealed class ManufacturingRecipe
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        // ProductionRole arrives as a string in the persisted JSON.
        Converters = { new JsonStringEnumConverter() }
    };

    public IReadOnlyList<FreightQuantity> Inputs { get; }
    public IReadOnlyList<FreightQuantity> Outputs { get; }
    public IReadOnlyList<FreightQuantity> Byproducts { get; }

    public ManufacturingRecipe(
        IReadOnlyList<FreightQuantity> inputs,
        IReadOnlyList<FreightQuantity> outputs,
        IReadOnlyList<FreightQuantity> byproducts)
    {
        // Null lists become empty arrays, so the Is* properties and Execute never see null.
        Inputs = inputs ?? Array.Empty<FreightQuantity>();
        Outputs = outputs ?? Array.Empty<FreightQuantity>();
        Byproducts = byproducts ?? Array.Empty<FreightQuantity>();
    }

    /// <summary>Supply-only: produces with no inputs (e.g. a Mill's Steel Mill Products station).</summary>
    public bool IsRawSource => Inputs.Count == 0;
    /// <summary>Demand-only: requires with nothing produced.</summary>
    public bool IsPureConsumer => Outputs.Count == 0 && Byproducts.Count == 0;
    /// <summary>No wiring of any kind: hosts nothing (pass row).</summary>
    public bool IsEmpty => Inputs.Count == 0 && Outputs.Count == 0 && Byproducts.Count == 0;

    /// <summary>
    /// Parses the three opaque JSON columns into a recipe. Null/blank columns parse to
    /// empty lists. Malformed JSON throws <see cref="JsonException"/> — callers validate.
    /// </summary>
    public static ManufacturingRecipe Parse(string? inputsJson, string? outputsJson, string? byproductsJson) =>
        new(ParseList(inputsJson), ParseList(outputsJson), ParseList(byproductsJson));

    private static IReadOnlyList<FreightQuantity> ParseList(string? json) =>
        string.IsNullOrWhiteSpace(json)
            ? Array.Empty<FreightQuantity>()
            : JsonSerializer.Deserialize<List<FreightQuantity>>(json, JsonOpts) ?? (IReadOnlyList<FreightQuantity>)Array.Empty<FreightQuantity>();

    /// <summary>
    /// Executes (decision 4.2 feasibility check): reports the balance the host's
    /// physics integrator / MaterialsLedger should apply when every input-required
    /// freight is fully available, or — not physically applied — the per-type varieties
    /// for which availability falls short (e.g. Charging Floor demand > melter capacity).
    /// Quantity formulas resolve against a <paramref name="formulaResolver"/>; when
    /// none is supplied the fixed quantity applies, zero when null.
    /// Consumed is the aggregated input requirement; Produced is outputs plus byproducts.
    /// </summary>
    public ManufacturingResult Execute(
        IReadOnlyDictionary<Guid, decimal> available,
        Func<string, decimal>? formulaResolver = null)
    {
        ArgumentNullException.ThrowIfNull(available);

        var combined = Aggregate(Inputs, formulaResolver);

        var shortfalls = new Dictionary<Guid, decimal>();
        foreach (var (freightTypeId, needed) in combined)
        {
            var have = available.TryGetValue(freightTypeId, out var h) ? h : 0m;
            // A type missing from available counts as 0 held. Example: need 10, have 4 gives a
            // shortfall of 6.
            if (have < needed)
                shortfalls[freightTypeId] = needed - have;
        }

        // Feasibility is all-or-nothing: any single shortfall returns empty consumed and produced
        // maps, never a partial run.
        if (shortfalls.Count > 0)
            return new ManufacturingResult(false, EmptyMap, EmptyMap, EmptyMap, shortfalls);

        var byproducts = Aggregate(Byproducts, formulaResolver);
        var produced = Aggregate(Outputs, formulaResolver);
        // A freight type that is both output and byproduct is summed into Produced, e.g. output 5
        // plus byproduct 2 gives 7, while Byproducts still shows 2.
        foreach (var (freightTypeId, qty) in byproducts)
            produced[freightTypeId] = produced.TryGetValue(freightTypeId, out var have) ? have + qty : qty;
        return new ManufacturingResult(true, combined, produced, byproducts, EmptyMap);
    }

    /// <summary>
    /// The continuous-integration view (decision 4.2): this cycle's requirements added
    /// into the host's standing demand, and its yield — outputs plus byproducts —
    /// entering its standing supply. Positive quantities only (decision 1.7).
    /// </summary>
    public IReadOnlyDictionary<Guid, decimal> StandingDemand(Func<string, decimal>? formulaResolver = null) =>
        Aggregate(Inputs, formulaResolver);

    public IReadOnlyDictionary<Guid, decimal> StandingSupply(Func<string, decimal>? formulaResolver = null)
    {
        var supply = Aggregate(Outputs, formulaResolver);
        // Same merge as Execute, but with no availability check; this is the yield regardless of
        // stock.
        foreach (var (freightTypeId, qty) in Aggregate(Byproducts, formulaResolver))
            supply[freightTypeId] = supply.TryGetValue(freightTypeId, out var have) ? have + qty : qty;
        return supply;
    }

    /// <summary>
    /// Sums lines to per-type quantities. Negative and quantity-0 lines are skipped per
    /// decision 1.4: a consumer model never sees negatives, and a present-but-zero
    /// type is absent.
    /// </summary>
    private static Dictionary<Guid, decimal> Aggregate(IReadOnlyList<FreightQuantity> lines, Func<string, decimal>? formulaResolver)
    {
        var aggregated = new Dictionary<Guid, decimal>();
        foreach (var line in lines)
        {
            var qty = line.Resolve(formulaResolver);
            // Zero and negative lines are skipped, so a type listed only with quantity 0 never
            // appears in demand, supply or shortfalls.
            if (qty <= 0) continue;
            // Duplicate lines for one freight type are summed: two lines of 3 and 4 give 7.
            aggregated[line.FreightTypeId] = aggregated.TryGetValue(line.FreightTypeId, out var have)
                ? have + qty
                : qty;
        }
        return aggregated;
    }

    /// <summary>
    /// Shared read-only instance returned for every empty result map; callers must not cast it back
    /// and mutate it.
    /// </summary>
    private static readonly IReadOnlyDictionary<Guid, decimal> EmptyMap = new Dictionary<Guid, decimal>();
}

/// <summary>
/// Outcome of <see cref="ManufacturingRecipe.Execute"/>. Consumed = aggregated input
/// requirement per freight type. Produced = output+byproduct quantities.
/// Byproducts = byproduct share alone.
/// CanExecute false means feasibility failed: no maps to apply, per-type varieties in
/// Shortfalls.
/// </summary>
public sealed class ManufacturingResult
{
    public bool CanExecute { get; }
    public IReadOnlyDictionary<Guid, decimal> Consumed { get; }
    public IReadOnlyDictionary<Guid, decimal> Produced { get; }
    public IReadOnlyDictionary<Guid, decimal> Byproducts { get; }
    public IReadOnlyDictionary<Guid, decimal> Shortfalls { get; }

    public ManufacturingResult(
        bool canExecute,
        IReadOnlyDictionary<Guid, decimal> consumed,
        IReadOnlyDictionary<Guid, decimal> produced,
        IReadOnlyDictionary<Guid, decimal> byproducts,
        IReadOnlyDictionary<Guid, decimal> shortfalls)
    {
        CanExecute = canExecute;
        Consumed = consumed;
        Produced = produced;
        Byproducts = byproducts;
        Shortfalls = shortfalls;
    }
}
