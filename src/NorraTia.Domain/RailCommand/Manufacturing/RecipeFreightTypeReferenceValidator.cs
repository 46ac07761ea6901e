using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Entities.RailCommand.Manufacturing;

namespace NorraTia.Domain.RailCommand.Manufacturing;

/// <summary>
/// Flags recipe lines that reference a freight type outside the given set. Pure: the caller
/// supplies the chains and the live freight type ids.
/// </summary>
public static class RecipeFreightTypeReferenceValidator
{
    public static IReadOnlyList<RecipeFreightTypeReferenceFinding> Validate(
        IEnumerable<ManufacturingChain> chains,
        IReadOnlySet<Guid> validFreightTypeIds)
    {
        var findings = new List<RecipeFreightTypeReferenceFinding>();
        foreach (var chain in chains)
        {
            // Malformed recipe JSON throws JsonException from ToRecipe.
            var recipe = chain.ToRecipe();
            Check(chain, nameof(recipe.Inputs), recipe.Inputs, validFreightTypeIds, findings);
            Check(chain, nameof(recipe.Outputs), recipe.Outputs, validFreightTypeIds, findings);
            Check(chain, nameof(recipe.Byproducts), recipe.Byproducts, validFreightTypeIds, findings);
        }
        return findings;
    }

    private static void Check(ManufacturingChain chain, string list, IReadOnlyList<FreightQuantity> lines,
        IReadOnlySet<Guid> validFreightTypeIds, List<RecipeFreightTypeReferenceFinding> findings)
    {
        foreach (var line in lines)
        {
            if (!validFreightTypeIds.Contains(line.FreightTypeId))
            {
                findings.Add(new RecipeFreightTypeReferenceFinding(chain.Id, chain.Name, list, line.FreightTypeId,
                    $"Recipe '{chain.Name}' {list} references freight type {line.FreightTypeId}, which no longer exists."));
            }
        }
    }
}
