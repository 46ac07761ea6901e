namespace NorraTia.Domain.RailCommand.Manufacturing;

/// <summary>
/// One recipe line whose freight type no longer exists. Immutable, never stored.
/// </summary>
/// <param name="ChainId">The manufacturing chain holding the line.</param>
/// <param name="ChainName">The chain's name, for display.</param>
/// <param name="List">Which recipe list holds the line: Inputs, Outputs or Byproducts.</param>
/// <param name="FreightTypeId">The missing freight type.</param>
/// <param name="Message">Short, user-facing wording.</param>
public sealed record RecipeFreightTypeReferenceFinding(
    Guid ChainId,
    string ChainName,
    string List,
    Guid FreightTypeId,
    string Message);
