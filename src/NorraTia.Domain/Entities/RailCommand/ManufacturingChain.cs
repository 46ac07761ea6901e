/*
 * Models a production step attached to one graph node of one layout within an organization. Its
 * recipe is kept as three raw JSON strings for inputs, outputs and byproducts. Alongside it sit an
 * enabled flag, a settlement delay, an optional storage cap, a variation and an optional era
 * window. Instances come only from Create, which checks the ids and name, and each later setter
 * stamps UpdatedAt. SetRecipeValidated parses and checks a recipe before handing the strings to
 * SetRecipe, and ToRecipe parses the stored strings back into a ManufacturingRecipe.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using NorraTia.Domain.Entities.RailCommand.Manufacturing;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class ManufacturingChain : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public Guid GraphNodeId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? InputsJson { get; private set; }
    public string? OutputsJson { get; private set; }
    public string? ByproductsJson { get; private set; }
    public bool IsEnabled { get; private set; } = true;
    /// <summary>
    /// Starts at one cycle, and SetRuntimeParameters accepts any value from zero up, so zero is a
    /// legal setting rather than an unset marker.
    /// </summary>
    public int SettlementDelay { get; private set; } = 1;
    /// <summary>
    /// Null means no cap; when a cap is set, zero is accepted.
    /// </summary>
    public int? StorageCap { get; private set; }

    public ProductionVariation Variation { get; private set; }

    /// <summary>Historical-era gate.</summary>
    public RailroadEra? EarliestEra { get; private set; }
    public RailroadEra? LatestEra { get; private set; }

    /// <summary>
    /// Private so that a new chain can only be built through Create and its checks.
    /// </summary>
    private ManufacturingChain() { }

    public static ManufacturingChain Create(
        Guid organizationId,
        Guid layoutId,
        Guid graphNodeId,
        string name)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (layoutId == Guid.Empty)
            throw new ArgumentException("LayoutId is required.", nameof(layoutId));
        if (graphNodeId == Guid.Empty)
            throw new ArgumentException("GraphNodeId is required.", nameof(graphNodeId));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required.", nameof(name));

        // Only the name is trimmed; the ids are stored as given once they are non-empty, and
        // UpdatedAt is left for the setters.
        return new ManufacturingChain
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            GraphNodeId = graphNodeId,
            Name = name.Trim(),
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Stores the three strings without parsing them, so malformed JSON passed here only surfaces
    /// later when ToRecipe parses it. Passing null clears a column.
    /// </summary>
    public void SetRecipe(string? inputsJson, string? outputsJson, string? byproductsJson)
    {
        InputsJson = inputsJson;
        OutputsJson = outputsJson;
        ByproductsJson = byproductsJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetEnabled(bool isEnabled)
    {
        IsEnabled = isEnabled;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The runtime knobs. <paramref name="settlementDelay"/> is in cycles.
    /// </summary>
    public void SetRuntimeParameters(int settlementDelay, int? storageCap, ProductionVariation variation,
        RailroadEra? earliestEra = null, RailroadEra? latestEra = null)
    {
        // Every check runs before any assignment, so a rejected call leaves all runtime settings
        // as they were.
        if (settlementDelay < 0)
            throw new ArgumentOutOfRangeException(nameof(settlementDelay), "Settlement delay must be ≥ 0 cycles.");
        // The pattern matches only a non-null negative value: null and 0 pass, while -5 throws.
        if (storageCap is < 0)
            throw new ArgumentOutOfRangeException(nameof(storageCap), "Storage cap must be ≥ 0 when set.");
        // Eras are compared by their underlying integer values, and only when both ends are given.
        // An open end passes, and so do equal eras.
        if (earliestEra is not null && latestEra is not null && (int)latestEra < (int)earliestEra)
            throw new ArgumentException("LatestEra must be ≥ EarliestEra.", nameof(latestEra));

        SettlementDelay = settlementDelay;
        StorageCap = storageCap;
        Variation = variation;
        EarliestEra = earliestEra;
        LatestEra = latestEra;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Full persistence path for a recipe edit: validates the raw JSON parses and that each
    /// line is well-formed, THEN stores the columns.
    /// </summary>
    public void SetRecipeValidated(string? inputsJson, string? outputsJson, string? byproductsJson)
    {
        ManufacturingRecipe recipe;
        try
        {
            // Parse FIRST so each array is checked individually with a clear field name.
            recipe = ManufacturingRecipe.Parse(inputsJson, outputsJson, byproductsJson);
        }
        catch (JsonException ex)
        {
            // Wraps the parser error so callers get the same ArgumentException type as the line
            // checks below, with the original kept as the inner exception.
            throw new ArgumentException("Recipe JSON is malformed: " + ex.Message, ex);
        }

        // All three lists are checked before SetRecipe runs, so one bad byproduct line rejects the
        // whole edit and no column changes. Each check reports its own argument name.
        ValidateLines(recipe.Inputs, nameof(inputsJson));
        ValidateLines(recipe.Outputs, nameof(outputsJson));
        ValidateLines(recipe.Byproducts, nameof(byproductsJson));

        // Reached only after parsing and every line check succeed; this is the point where
        // UpdatedAt gets stamped.
        SetRecipe(inputsJson, outputsJson, byproductsJson);
    }

    internal static void ValidateLines(IReadOnlyList<FreightQuantity> lines, string param)
    {
        // Stops at the first bad line, and an empty list passes.
        foreach (var line in lines)
        {
            if (line.FreightTypeId == Guid.Empty)
                throw new ArgumentException("Each recipe line requires a non-empty freightTypeId.", param);
            // A line passes with a quantity of zero or more, or with any non-blank formula. For
            // example, quantity -2 with a non-blank formula passes, while quantity -2 with a blank
            // formula throws.
            if (!(line.Quantity >= 0m) && string.IsNullOrWhiteSpace(line.QuantityFormula))
                throw new ArgumentException(
                    $"Recipe line for {line.FreightTypeId} needs a non-negative quantity or a quantityFormula.",
                    param);
        }
    }

    /// <summary>Parse the stored JSON columns into the immutable recipe value structure.
    /// Throws <see cref="JsonException"/> on malformed columns.</summary>
    public ManufacturingRecipe ToRecipe()
        => ManufacturingRecipe.Parse(InputsJson, OutputsJson, ByproductsJson);
}
