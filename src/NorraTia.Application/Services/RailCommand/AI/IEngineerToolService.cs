namespace NorraTia.Application.Services.RailCommand.AI;

/// <summary>
/// Catalog of engineer-callable tools, vendor-agnostic. Per-provider adapters
/// project this catalog into their own wire format.
/// </summary>
public interface IEngineerToolService
{
    /// <summary>Returns the full catalog.</summary>
    IReadOnlyList<EngineerToolDefinition> GetCatalog();
}
