namespace NorraTia.Application.Interfaces;

/// <summary>
/// A tool definition that CASEY can expose.
/// </summary>
public sealed class CaseyToolDefinition
{
    public required string Name { get; init; }
    public required string Description { get; init; }
    /// <summary>
    /// Parameter schema held as raw JSON text; nothing here parses or validates it.
    /// </summary>
    public required string ParametersJson { get; init; }
}
